/*
 * Builds the two dynamic parts of the details screen: the row of action buttons and the stacked
 * content sections below it. UpdateActions picks the main button from the source-resolution state
 * in `_streams`, `_resolving` and `_resolveFailed`, then adds the secondary pills and the row of
 * toggle circles. After each rebuild it queues FitActs, which measures the row and changes the
 * compaction level `_actsFit` (0 to 3) until the row fits. PlayButton, VoicePill and IconPill read
 * `_actsFit` to drop or shrink content. RebuildSections clears `_sections` and re-adds only the
 * sections that have data.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Brivebex.UI.Screens;

public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
{
    // ----- действия -----

    private void UpdateActions()
    {
        var d = _d;
        if (d == null) return;
        _acts.Children.Clear();

        // "No sources" means resolution finished (not resolving, streams present) with zero
        // voices. A failed resolve with no streams is treated the same way.
        var noSources = _streams != null && !_resolving && _streams.Voices.Count == 0;
        // Also counts as loading when nothing has been resolved yet and no failure is recorded,
        // even if no resolve is running right now.
        var loading = (_resolving && _streams == null) || (_streams == null && !_resolveFailed);
        if (noSources || (_resolveFailed && _streams == null))
        {
            var missing = Tv.T("Источники не найдены", 16.5, FontWeight.SemiBold, Tv.Muted2, 0, 1);
            missing.VerticalAlignment = VerticalAlignment.Center;
            _acts.Children.Add(missing);
            var retry = Tv.Pill("Попробовать ещё раз", false, null, 48, 16.5);
            retry.Click += (_, _) =>
            {
                // Streams and the failure flag are cleared before PreResolve starts, so the
                // UpdateActions call just below lands in the loading branch instead of showing
                // this message again.
                _streams = null;
                _resolveFailed = false;
                _ = PreResolve();
                UpdateActions();
            };
            _acts.Children.Add(retry);
        }
        else if (loading)
        {
            var loadRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            loadRow.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 22, Height = 3, MinHeight = 3, VerticalAlignment = VerticalAlignment.Center });
            loadRow.Children.Add(Tv.T("Подбираем источники…", 16.5, FontWeight.SemiBold,
                Cards.Brush("#B8FFFFFF"), 0, 1));
            var spin = new Button { Content = loadRow, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(22, 0) };
            spin.Classes.Add("glass");
            spin.Click += (_, _) => _ = PreResolve();
            _acts.Children.Add(spin);
        }
        else
        {
            _acts.Children.Add(PlayButton());
        }

        // `hasSources` gates every control that needs a chosen stream: restart, next episode,
        // voice picker and the source-dependent state of the play button.
        var resumePos = ResumePos();
        var hasSources = _streams is { Voices.Count: > 0 } && !_resolving;

        if (hasSources && resumePos > 0)
        {
            var re = Tv.Circle("M4.5 12 A7.5 7.5 0 1 0 6.7 6.7 M4.5 4.5 V8.5 H8.5", 48, "С начала");
            // Passing zeros restarts from the beginning, unlike PlayButton's parameterless Play()
            // which follows the resume position.
            re.Click += (_, _) => Play(0, 0, 0);
            _acts.Children.Add(re);
        }

        // The next-episode button appears only at compaction level 0, so it is the first control
        // dropped when the row is too wide.
        if (hasSources && _actsFit < 1
            && NextRef() is (var ns, var ne))
        {
            var next = DetailsText.EpWord(d, ns, ne);
            var nx = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            nx.Children.Add(Tv.Icon("M5 5.5 V18.5 L14 12 Z M16 5 H19 V19 H16 Z", 17, Tv.White, fill: true, stroke: 2));
            nx.Children.Add(Tv.T($"Следующая · {next}", 16.5, FontWeight.SemiBold, Tv.White, 0, 1));
            var nb = new Button { Content = nx, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(20, 0) };
            nb.Classes.Add("glass");
            nb.Click += (_, _) => Play(ns, ne);
            _acts.Children.Add(nb);
        }

        if (hasSources) _acts.Children.Add(VoicePill());

        if (d.TrailerKey != null)
            _acts.Children.Add(IconPill("Трейлер",
                Tv.Icon2("M3.5 12 A8.5 8.5 0 1 0 20.5 12 A8.5 8.5 0 1 0 3.5 12 Z", "M10.2 8.6 V15.4 L15.8 12 Z", 18, Tv.White),
                () => PlayTrailer(d)));
        _acts.Children.Add(IconPill("Торренты",
            Tv.Icon("M6.5 3.5 V11.5 A5.5 5.5 0 0 0 17.5 11.5 V3.5 M6.5 8 H9.7 M14.3 8 H17.5", 18, Tv.White),
            () => OpenTorrents(d)));

        var fav = Tv.Circle("M12 20.3 S4.4 15.8 4.4 10.2 A4.3 4.3 0 0 1 12 7.5 A4.3 4.3 0 0 1 19.6 10.2 C19.6 15.8 12 20.3 12 20.3 Z",
            48, _fav ? "В избранном" : "В избранное", _fav, closed: true);
        fav.Click += (_, _) => OnFavoriteClick(d);
        var bm = Tv.Circle("M6.5 3.5 H17.5 V20.5 L12 16.5 L6.5 20.5 Z",
            48, _bm ? "В закладках" : "В закладки", _bm, closed: true);
        bm.Click += (_, _) => OnBookmarkClick(d);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11, Margin = new Thickness(5, 0, 0, 0) };
        row.Children.Add(fav);
        row.Children.Add(bm);

        // The notification bell is offered only while Release() returns null.
        if (Release() == null)
        {
            var subbed = Subscribed;
            var bellPill = Tv.Circle("M12 3 A6 6 0 0 0 6 9 C6 13 4 14 4 14 H20 S18 13 18 9 A6 6 0 0 0 12 3 Z M10.5 20 A1.8 1.8 0 0 0 13.5 20",
                48, subbed ? "Уведомления включены" : "Уведомить о выходе", subbed, closed: true);
            bellPill.Click += (_, _) => _ = ToggleSubscribe(false);
            row.Children.Add(bellPill);
        }

        // Episode watch state is keyed as "season:episode", for example "2:5". Movies use the
        // single `_seen` flag instead.
        var watched = IsTv && _watched.Contains($"{_season}:{_selEp}");
        var seen = IsTv ? watched : _seen;
        var unwatchStr = IsTv
            ? (watched
                ? $"{DetailsText.EpWord(d, _season, _selEp)} просмотрена — нажмите, чтобы снять отметку"
                : $"Отметить: {DetailsText.EpWord(d, _season, _selEp)} просмотрена")
            : (_seen ? "Просмотрено — нажмите, чтобы снять отметку" : "Отметить просмотренным");
        var watchedPill = Tv.Circle("M5 12.5 L9.5 17 L19 7.5", 48, unwatchStr, seen);
        watchedPill.Click += (_, _) => { if (IsTv) _ = ToggleWatched(_selEp, false); else ToggleSeen(); };
        row.Children.Add(watchedPill);
        _acts.Children.Add(row);

        // Posted at Loaded priority so FitActs measures the controls after they are attached to
        // the layout.
        Dispatcher.UIThread.Post(FitActs, DispatcherPriority.Loaded);
    }

    private void FitActs()
    {
        if (_d == null || _sv.Viewport.Width <= 0) return;
        // Available width is the viewport minus 112, capped by the hero's MaxWidth and never below
        // 300. For example, a 1000 px viewport with an unbounded hero gives w = 888.
        var w = Math.Max(300, Math.Min(_sv.Viewport.Width - 112, _hero.MaxWidth));
        _acts.Measure(Size.Infinity);
        var need = _acts.DesiredSize.Width;
        // `_fitNeed` stores the measured width for each level, so the code can later check whether
        // a less compact level would fit again.
        _fitNeed[_actsFit] = need;
        // Too wide: the level goes up one step and the row is rebuilt, and that rebuild queues
        // another FitActs. This repeats until the row fits or level 3 is reached. Level 1 drops
        // next-episode, level 2 narrows the voice label and level 3 turns the icon pills into bare
        // circles.
        if (need > w && _actsFit < 3) { _actsFit++; UpdateActions(); return; }
        // Steps back one level only if that level was measured (a stored 0 means never measured)
        // and its recorded width fits the current space, for example after the window is widened.
        if (_actsFit > 0 && _fitNeed[_actsFit - 1] > 0 && _fitNeed[_actsFit - 1] <= w)
        {
            _actsFit--;
            UpdateActions();
        }
    }

    private Control PlayButton()
    {
        var d = _d!;
        var pos = ResumePos();
        var label = (pos > 0 ? "Продолжить" : "Смотреть") + (IsTv ? " · " + DetailsText.EpWord(d, _season, _selEp) : "");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // A pending episode shows the spinner in place of the play icon, just as an active resolve
        // does.
        if (_resolving || _pendingEp > 0)
            content.Children.Add(new ProgressBar
                { IsIndeterminate = true, Width = 18, Height = 3, MinHeight = 3, VerticalAlignment = VerticalAlignment.Center, Foreground = Tv.Ink });
        else
            content.Children.Add(Tv.Icon("M7 4.5 V19.5 L19.5 12 Z", 16, Tv.Ink, fill: true, stroke: 2));
        content.Children.Add(Tv.T(label, 18, FontWeight.Bold, Tv.Ink, 0, 1));
        var left = DetailsText.ResumeLeft(pos, CurRuntime());
        if (left != "")
        {
            var l = Tv.T(left, 13.5, FontWeight.SemiBold, Cards.Brush("#8C0B0D14"), 0, 1);
            l.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(l);
        }

        var grid = new Grid();
        grid.Children.Add(content);
        // The thin progress bar is drawn only when there is a resume position and the history
        // records progress. The -9 bottom margin pushes it down toward the pill's lower edge.
        if (pos > 0 && _hist is { Progress: > 0 })
        {
            var bar = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -9),
                Child = Tv.Progress(_hist.Progress, 3, Tv.Ink, Cards.Brush("#290B0D14")),
            };
            grid.Children.Add(bar);
        }

        var play = new Button { Content = grid, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(22, 0) };
        play.Classes.Add("primary");
        play.Click += (_, _) => Play();
        return play;
    }

    private Control VoicePill()
    {
        var text = DetailsText.VoiceButton(_voice, CurQuality(), _streams?.Voices.Count ?? 0);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // The amber dot marks either a preferred voice that was not found or a voice matched by
        // title whose match is not settled yet.
        if (_voiceMissed.Count > 0 || _voice is { ByTitle: true } && !MatchSettled(_voice))
            content.Children.Add(Tv.Dot(7.5, Tv.Amber));
        var nameTb = Tv.T(text, 16.5, FontWeight.SemiBold, Tv.White, 0, 1);
        // At compaction level 2 and above the voice label is capped at 170 px instead of 285, so
        // long names get cut off.
        nameTb.MaxWidth = _actsFit >= 2 ? 170 : 285;
        content.Children.Add(nameTb);
        content.Children.Add(Tv.Icon("M6 9.5 L12 15.5 L18 9.5", 15, Tv.White, stroke: 2));
        var btn = new Button { Content = content, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(20, 0) };
        btn.Classes.Add("glass");
        ToolTip.SetTip(btn, "Озвучка и качество" + (_voiceMissed.Count > 0 ? " (нет любимой озвучки)" : ""));
        btn.Click += (_, _) => _ = OpenSourceSheet();
        return btn;
    }

    private Control IconPill(string text, Control icon, Action click)
    {
        Button btn;
        // At level 3 the text moves into a tooltip and the button becomes a fixed 48×48 circle.
        if (_actsFit >= 3)
        {
            btn = new Button { Width = 48, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(0), Content = icon };
            ToolTip.SetTip(btn, text);
        }
        else
        {
            var c = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            c.Children.Add(icon);
            c.Children.Add(Tv.T(text, 16.5, FontWeight.SemiBold, Tv.White, 0, 1));
            btn = new Button { Content = c, Height = 48, CornerRadius = new CornerRadius(24), Padding = new Thickness(20, 0) };
        }
        btn.Classes.Add("glass");
        btn.Click += (_, _) => click();
        return btn;
    }

    // ----- секции -----

    private void RebuildSections()
    {
        var d = _d;
        if (d == null) return;
        _sections.Children.Clear();

        if (d.IsTv && d.Seasons.Count > 0)
            _sections.Children.Add(EpisodesSection());

        // Duplicate cast ids are collapsed to their first occurrence, which keeps the original
        // order, and the list is limited to 14.
        var cast = d.Cast.GroupBy(c => c.Id).Select(g => g.First()).Take(14).ToList();
        if (cast.Count > 0)
            AddSection("В ролях", DetailsText.CastSub(d), People(cast));

        // Directors come before writers, so a person listed in both appears once, with their
        // director entry. At most 10 people are shown.
        var crew = d.Directors.Concat(d.Writers).GroupBy(c => c.Id).Select(g => g.First()).Take(10).ToList();
        if (crew.Count > 0)
            AddSection(DetailsText.CrewHeading(d), null, People(crew));

        var facts = DetailsText.Facts(d, _title);
        if (facts.Count > 0)
            AddSection(d.IsTv ? "О сериале" : "О фильме",
                !string.IsNullOrEmpty(d.Tagline) && d.Tagline.Length <= 70 ? d.Tagline : null, FactsGrid(facts));

        if (_reviews.Count > 0)
            AddSection("Рецензии", null, Reviews(), ReviewsSub());

        if (_awards.Count > 0)
            AddSection("Награды", AwardsSub(), Awards());

        var series = Family.Filter(d.Franchise?.Parts ?? []);
        // A franchise section needs more than one part left after filtering, so a collection
        // holding only this title is hidden.
        if (d.Franchise != null && series.Count > 1)
            AddSection(d.Franchise.Name, $"{series.Count} {RuText.Plural(series.Count, "часть", "части", "частей")}",
                PosterRail(series, true));

        var collab = Family.Filter(_collab);
        if (collab.Count > 0)
            AddSection(d.Directors.Count > 0 && d.Writers.Count > 0
                    ? "Этим же составом" : "Ещё от: " + d.Directors.Concat(d.Writers).FirstOrDefault()?.Name,
                null, PosterRail([.. collab.Take(18)], false));

        var similar = Family.Filter(d.Similar);
        if (similar.Count > 0)
            AddSection("Похожие", null, PosterRail([.. similar.Take(18)], false));

        Dispatcher.UIThread.Post(FirstScreen, DispatcherPriority.Loaded);
    }

    private void AddSection(string title, string? sub, Control body, Control? subCtl = null)
    {
        // Every section except the first gets a 42 px gap above it.
        var section = new StackPanel { Margin = new Thickness(0, _sections.Children.Count == 0 ? 0 : 42, 0, 0) };
        // The header must be a StackPanel whose first child is a TextBlock, because both casts
        // below depend on that structure.
        var head = (StackPanel)Tv.RowHeader(title, sub);
        if (subCtl != null) head.Children.Add(subCtl);
        ((TextBlock)head.Children[0]).FontSize = 24;
        section.Children.Add(head);
        section.Children.Add(body);
        _sections.Children.Add(section);
    }

    private static Control People(List<CastMember> people)
        => Tv.Rail(null, people.Select<CastMember, Control>(p =>
        {
            var initials = Initials(p.Name);
            var tag = new StackPanel { Width = 112 };
            var holder = new Grid { Width = 112, Height = 168 };
            // Entries with id 0 get no photo source, so the tile shows the initials only.
            holder.Children.Add(Cards.Tile(112, 168, CardShape.Cover, initials,
                BackdropSlot.PersonSeed, p.Id == 0 ? null : [Tmdb.PersonPhoto.W(p.ProfilePath)]));
            // The 112×168 tile sits inside a 108×164 border with clipping turned off, so it can
            // overflow the border's bounds.
            var av = new Border
            {
                Width = 108, Height = 164, CornerRadius = new CornerRadius(6), ClipToBounds = false,
                Child = holder,
            };
            tag.Children.Add(av);
            tag.Children.Add(Tv.T(p.Name, 14, FontWeight.SemiBold, null, 0, 1).Mt(9));
            var role = DetailsText.FirstRole(p.Roles);
            if (role != "") tag.Children.Add(Tv.T(role, 13, FontWeight.Normal, Tv.Muted2, 0, 1).Mt(3));
            return new Button { Focusable = true, Content = tag }.Also(b => b.Click += (_, _) => Nav.Push(new PersonView(p)));
        }), 112, 14).Root;

    private static string Initials(string name)
        => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
}
