/*
 * Builds the bottom sheet for choosing quality and voice from the current _streams. FillSheet
 * clears _sheetBody and rebuilds it after each click, so it always matches _quality, _voice and
 * _voicesExpanded. At the top is a row of quality tiles, and below it is the voice list, which is
 * collapsed when long. VoiceRow draws each voice as a button with tags for its qualities, rip,
 * audio and video features, subtitles and sources.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brivebex.UI.Screens;

public sealed partial class DetailsView
{
    /// Sheet body: quality tiles + voice list.
    private void FillSheet()
    {
        StackPanel sb = _sheetBody;
        AggregatedStreams? s = _streams;
        // There is nothing to draw before the sheet body exists and streams have been resolved.
        if (sb is null || s is null) return;
        sb.Children.Clear();
        string q = CurQuality();

        // Qualities some voice offers; otherwise every voice's qualities, best first.
        List<string> segs = s.Qualities.Where(x => s.Voices.Any(v => v.ByQuality.ContainsKey(x)))
            .Distinct().ToList();
        // Fallback when no listed quality is offered by any voice: the union of all voices'
        // quality keys, highest QualityRank first.
        if (segs.Count == 0) segs = s.Voices.SelectMany(v => v.ByQuality.Keys).Distinct()
            .OrderByDescending(VoiceOption.QualityRank).ToList();
        if (segs.Count > 0)
        {
            sb.Children.Add(Tv.Caps("Качество", 11.5, Tv.Muted2));
            var seg = new WrapPanel();
            foreach (string tile in segs)
            {
                bool sel = tile == q;
                var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                inner.Children.Add(Tv.T(DetailsText.QLabel(tile), 17.0, FontWeight.ExtraBold,
                    sel ? Tv.Ink : Tv.White, 0, 1).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));
                List<VoiceOption> vs = s.Voices.Where(v => v.ByQuality.ContainsKey(tile)).ToList();
                // A tile is marked as a screen copy only when every voice offering it has a warned
                // rip. Otherwise it shows the raw quality when QLabel renamed it.
                string note = vs.Count > 0 && vs.All(v => DetailsText.RipWarning(v.Rip)) ? "экранка"
                    : DetailsText.QLabel(tile) != tile ? tile : "";
                if (note != "")
                    inner.Children.Add(Tv.T(note, 11.5, FontWeight.SemiBold,
                        sel ? Cards.Brush("#8C0B0D14") : Tv.Muted, 0, 1)
                        .Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));
                var btn = new Button
                {
                    Classes = { "seg" },
                    Content = inner,
                    MinWidth = 76, Height = 50, CornerRadius = new(25), Padding = new(14, 0),
                    Margin = new(0, 0, 4, 4),
                };
                btn.Classes.Set("sel", sel);
                // Clicking rebuilds the sheet so the selection highlight and the per-voice check
                // tags follow the new quality.
                btn.Click += (_, _) => { _quality = tile; FillSheet(); UpdateActions(); };
                seg.Children.Add(btn);
            }
            sb.Children.Add(new Border { Background = Tv.Glass08, CornerRadius = new(29), Padding = new(4, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 2, 0, 12), Child = seg });
        }

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        head.Children.Add(Tv.Caps("Озвучка", 11.5, Tv.Muted2));
        if (_voiceMissed.Count > 0)
            head.Children.Add(Tv.T("Нет любимой озвучки — выберите", 13.0, FontWeight.SemiBold, Tv.Amber, 0, 1));
        sb.Children.Add(head);

        // Voices are deduplicated by Id, keeping the first of each.
        List<VoiceOption> all = s.Voices.GroupBy(v => v.Id).Select(g => g.First()).ToList();
        List<VoiceOption> page = all;
        // Nine voices or fewer are shown in full. With ten or more, the collapsed list shows eight
        // rows and a "more" button.
        if (!_voicesExpanded && all.Count > 9)
        {
            page = all.Take(8).ToList();
            int pinned = all.FindIndex(v => ReferenceEquals(v, _voice));
            // The selected voice takes the eighth slot when it would be hidden. With 12 voices and
            // the selected one at index 10, the page is indices 0–6 plus 10, and the button reads
            // "Ещё 4".
            if (pinned >= 8) page[7] = all[pinned];
        }
        // The predicate is built once, so the confirmed match set is read once for the whole list.
        Func<VoiceOption, bool> unsettled = UnsettledFn();
        foreach (VoiceOption v in page)
        {
            var row = VoiceRow(v, s, ReferenceEquals(v, _voice), unsettled(v), q);
            // OnVoicePicked updates the selection, and the rebuild then moves the check mark and
            // selected style to the new row.
            row.Click += (_, _) => { OnVoicePicked(v); FillSheet(); };
            sb.Children.Add(row);
        }
        if (all.Count > 9)
        {
            var more = new Button { Classes = { "vrow" },
                Content = Tv.T(_voicesExpanded ? "Свернуть" : $"Ещё {all.Count - page.Count}", 16.0, FontWeight.Bold, Tv.White, 0, 1) };
            more.Click += (_, _) => { _voicesExpanded = !_voicesExpanded; FillSheet(); };
            sb.Children.Add(more);
        }
    }

    internal static Button VoiceRow(VoiceOption v, AggregatedStreams s, bool sel, bool unsettled, string curQuality)
    {
        // Selected rows use the dark ink colour, and the tag colours below switch on the same
        // flag.
        var ink = sel ? Tv.Ink : Tv.White;
        var row = new DockPanel();
        if (sel)
        {
            Control check = Tv.Icon("M5 12.5 L9.5 17 L19 7.5", 18.0, Tv.Ink, false, 2.6);
            DockPanel.SetDock(check, Dock.Right);
            row.Children.Add(check);
        }
        var lefts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        lefts.Children.Add(Tv.T(v.Name, 18.0, FontWeight.Bold, ink, 0, 1));
        // The star marks voices whose name matches any entry in the favourite chain under
        // VoiceMatch.Same, independently of which voice is selected.
        bool pinned = VoicePrefs.Chain().Any(p => VoiceMatch.Same(p, v.Name));
        if (pinned)
        {
            var star = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            star.Children.Add(Tv.Icon("M12 3.5 L14.6 8.9 L20.5 9.7 L16.2 13.8 L17.2 19.7 L12 17 L6.8 19.7 L7.8 13.8 L3.5 9.7 L9.4 8.9 Z",
                13.0, sel ? Cards.Brush("#B98A1E") : Tv.Gold, true, 2.0));
            star.Children.Add(Tv.T("любимая", 13.0, FontWeight.Bold, sel ? Cards.Brush("#B98A1E") : Tv.Gold, 0, 1));
            lefts.Children.Add(star);
        }
        if (v.Torrent)
            lefts.Children.Add(Tv.Icon("M6.5 3.5 V11.5 A5.5 5.5 0 0 0 17.5 11.5 V3.5 M6.5 8 H9.7 M14.3 8 H17.5",
                15.0, sel ? Tv.Ink : Tv.Muted2, false, 2.0).Also(i => i.VerticalAlignment = VerticalAlignment.Center));
        row.Children.Add(lefts);

        var tags = new WrapPanel { Margin = new(0, 7, 0, 0) };
        var tagBg = sel ? Cards.Brush("#140B0D14") : Tv.Glass10;
        var tagFg = sel ? Cards.Brush("#D90B0D14") : Cards.Brush("#D9FFFFFF");
        void Tag(string t, bool warn, bool check)
        {
            var tp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            if (check)
                tp.Children.Add(Tv.Icon("M5 12.5 L9.5 17 L19 7.5", 11.0, tagFg, false, 2.4));
            tp.Children.Add(Tv.T(t, 11.5, FontWeight.Bold, warn ? Tv.Amber : tagFg, 0, 1));
            tags.Children.Add(new Border { Background = tagBg, CornerRadius = new(9), Padding = new(8, 4), Margin = new(0, 0, 5, 4), Child = tp });
        }
        if (unsettled) Tag("⚠ по названию", true, false);
        // One tag per quality tier, with "auto" excluded, shown when the voice offers any quality
        // in that tier.
        foreach (string tier in s.Qualities.Where(qq => qq != "auto").Select(DetailsText.QTier).Distinct())
        {
            List<string> ofTier = s.Qualities.Where(qq => DetailsText.QTier(qq) == tier).ToList();
            // The tick appears only on the tier holding the current quality, and only when this
            // voice offers that exact quality.
            if (ofTier.Any(v.ByQuality.ContainsKey)) Tag(tier, false, ofTier.Contains(curQuality) && v.ByQuality.ContainsKey(curQuality));
        }
        // A warned rip gets a "screen copy" suffix and the amber colour.
        if (!string.IsNullOrEmpty(v.Rip)) Tag(DetailsText.RipWarning(v.Rip) ? v.Rip + " · экранка" : v.Rip, DetailsText.RipWarning(v.Rip), false);
        if (v.Hdr) Tag("HDR", false, false);
        if (v.Dv) Tag("DV", false, false);
        if (v.Atmos) Tag("Atmos", false, false);
        if (v.Subtitles.Count > 0) Tag("CC", false, false);
        // Several variants are shown as a count with the Russian plural form. A single-source
        // voice shows its server number when that is positive.
        if (v.Variants.Count > 1) Tag($"{v.Variants.Count} {RuText.Plural(v.Variants.Count, "источник", "источника", "источников")}", false, false);
        else if (v.Server > 0) Tag($"Сервер {v.Server}", false, false);
        var content = new StackPanel();
        content.Children.Add(row);
        content.Children.Add(tags);
        var b = new Button { Classes = { "vrow" }, Content = content };
        b.Classes.Set("sel", sel);
        return b;
    }
}
