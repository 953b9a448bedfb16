/*
 * Builds two modal choice sheets whose answer arrives as a Task that completes only when the sheet
 * closes. Each picker fills a StackPanel with clickable rows. A click stores its answer in a
 * captured local and calls Modal.Close. The onClosed callback passed to Modal.ShowSheet then
 * completes the TaskCompletionSource with that local, so closing the sheet without clicking a row
 * yields null. VoicePicker answers with a VoiceOption, and MatchPicker answers with a candidate
 * index or cands.Count for the extra "other" row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;

namespace Brivebex.UI.Screens;

public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
{
    private enum MatchStep
    {
        Play = 0,
        Cancel = 1,
        Retry = 2,
    }
}

/// <summary>Список озвучек для выбора.</summary>
public static class VoicePicker
{
    /// <param name="current">Текущая озвучка: её поставим первой и пометим.</param>
    public static Task<VoiceOption> Choose(AggregatedStreams s, string caption, string title = "Выберите озвучку",
        VoiceOption current = null, Func<VoiceOption, bool> unsettled = null, string sub = null)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // sheet's close callback.
        var tcs = new TaskCompletionSource<VoiceOption>(TaskCreationOptions.RunContinuationsAsynchronously);
        VoiceOption chosen = null;

        // The current voice sorts first because true orders before false when descending. The rest
        // sort by their best quality rank, so a voice whose qualities rank 1 and 3 sorts by 3. A
        // voice with no qualities counts as 0 through DefaultIfEmpty.
        var voices = s.Voices.OrderByDescending(v => ReferenceEquals(v, current)).ThenByDescending(v =>
            v.ByQuality.Keys.Select(VoiceOption.QualityRank).DefaultIfEmpty(0).Max()).ToList();

        var stack = new StackPanel { Spacing = 8 };
        // With no current voice, the preferred quality is the empty string.
        string preferred = current != null ? PlayerSession.PickQuality(current, 0) : "";
        foreach (var v in voices)
        {
            bool isCur = ReferenceEquals(v, current);
            var row = DetailsView.VoiceRow(v, s, isCur, unsettled != null && unsettled(v), preferred);
            // The choice is stored before closing, so the onClosed callback that fires on close
            // already sees it.
            row.Click += delegate { chosen = v; Modal.Close(); };
            stack.Children.Add(row);
        }
        // TrySetResult ignores any later completion attempt instead of throwing.
        Modal.ShowSheet(title, sub ?? caption, stack, onClosed: () => tcs.TrySetResult(chosen));
        return tcs.Task;
    }
}

/// <summary>Карточки кандидатов + «другая».</summary>
public static class MatchPicker
{
    /// <summary>
    /// Candidates match by Title and Year only, not by reference.
    /// </summary>
    public static bool SameCand(MatchCand a, MatchCand b) => a.Title == b.Title && a.Year == b.Year;

    /// <summary>null — отмена; кандидат — его индекс; cands.Count — «другая озвучка».</summary>
    public static Task<int?> Show(string title, string subtitle, IReadOnlyList<MatchCand> cands,
        MatchCand chosen, string what)
    {
        var tcs = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int? result = null;
        var stack = new StackPanel { Spacing = 8 };
        for (int idx = 0; idx < cands.Count; idx++)
        {
            var c = cands[idx];
            bool sel = SameCand(c, chosen);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var poster = new Border
            {
                Width = 54, Height = 80, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Background = Cards.Brush("#1AFFFFFF"), VerticalAlignment = VerticalAlignment.Center,
                Child = !string.IsNullOrEmpty(c.Img) ? new AsyncImage { Url = Hosts.Abs(c.Img), Stretch = Stretch.UniformToFill, DecodeWidth = 160 } : null
            };
            grid.Children.Add(poster);
            var ink = sel ? Tv.Ink : Tv.White;
            var body = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            body.Children.Add(Tv.T(c.Title, 16, FontWeight.Bold, ink, maxLines: 2));
            // Only non-empty parts are joined. Year "2010" with an empty Details gives "2010", and
            // two empty parts give "", which skips the line below.
            var meta = string.Join(" · ", new[] { c.Year, c.Details }.Where(x => !string.IsNullOrEmpty(x)));
            if (meta != "")
                body.Children.Add(Tv.T(meta, 13, FontWeight.Medium, sel ? Cards.Brush("#8C0B0D14") : Tv.Muted, maxLines: 2));
            body.Children.Add(Tv.T((sel ? "Сейчас выбран · " : "") + "Это нужный " + what, 13, FontWeight.SemiBold,
                sel ? Cards.Brush("#0E8F83") : Cards.Brush("#17C0B0"), maxLines: 1));
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            var row = new Button { Classes = { "vrow" }, Content = grid };
            // The "sel" class is toggled to match the highlighted candidate, which also uses the
            // darker ink chosen above.
            row.Classes.Set("sel", sel);
            // The loop counter is copied because the for variable is shared by all iterations.
            // Without the copy, every handler would read its final value, cands.Count.
            int ii = idx;
            row.Click += delegate { result = ii; Modal.Close(); };
            stack.Children.Add(row);
        }
        var other = new Button { Classes = { "vrow" }, Content = Tv.T("Нужного нет — выбрать другую озвучку", 16, FontWeight.Bold, Tv.White) };
        // cands.Count lies one past the last candidate index, so the caller can tell this row
        // apart from every candidate.
        other.Click += delegate { result = cands.Count; Modal.Close(); };
        stack.Children.Add(other);
        Modal.ShowSheet(title, subtitle, stack, onClosed: () => tcs.TrySetResult(result));
        return tcs.Task;
    }
}
