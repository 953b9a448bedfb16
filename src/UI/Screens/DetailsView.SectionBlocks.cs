/*
 * Builds the content blocks of the details screen: a facts grid, a review summary and review
 * cards, an award summary and award list, poster rails, and the episodes section with its season
 * chips. Most builders read the view's fields and return new controls. Their click handlers flip
 * view state (_revOpen, _awardsAll) and then call RebuildSections. The episodes section is built
 * once and cached, and it keeps its header, scroll viewer and rail host in fields so RenderSeasons
 * and RenderEpisodes can refill it in place. Picking a season awaits LoadSeason and then
 * PreResolve, in that order.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brivebex.UI.Screens;

public sealed partial class DetailsView
{
    /// <summary>
    /// Lays the facts out row by row across three equal columns, each at most 400 wide.
    /// </summary>
    static Control FactsGrid(List<DetailsText.Fact> facts)
    {
        var grid = new Grid { Margin = new Thickness(56, 6, 56, 0) };
        for (var c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 400 });
        // Rounds the row count up. Seven facts give (7+2)/3 = 3 rows, and an empty list gives no
        // rows.
        var rows = (facts.Count + 2) / 3;
        for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < facts.Count; i++)
        {
            var fact = facts[i];
            // Only right and bottom margins are set, so cells get gaps between them while the
            // first column stays flush with the grid's left margin.
            var cell = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 28, 20) };
            cell.Children.Add(Tv.Caps(fact.Label, 11.5, Tv.Muted2));
            var val = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.Medium,
                Foreground = fact.Gold ? Tv.Gold : Tv.White,
                TextWrapping = TextWrapping.Wrap
            };
            InlineCollection inl = [new Avalonia.Controls.Documents.Run(fact.Value)];
            // A non-empty note goes after two spaces as a smaller muted run on the same line as
            // the value.
            if (fact.Note != "") inl.Add(new Avalonia.Controls.Documents.Run("  " + fact.Note) { FontSize = 14, Foreground = Tv.Muted2 });
            val.Inlines = inl;
            cell.Children.Add(val);
            // Fills in row-major order. For example, index 4 goes to row 1, column 1.
            Grid.SetRow(cell, i / 3);
            Grid.SetColumn(cell, i % 3);
            grid.Children.Add(cell);
        }
        return grid;
    }

    Control ReviewsSub()
    {
        // Turns the _reviewSource code into a display name. Any other code gives an empty string,
        // and the source label is then left out.
        var source = _reviewSource switch
        {
            "kp" => "Кинопоиск",
            "myshows" => "MyShows",
            "irecommend" => "IRecommend",
            "tmdb" => "TMDB",
            _ => ""
        };
        var pos = _reviews.Count(r => r.Sentiment == "positive");
        var neg = _reviews.Count(r => r.Sentiment == "negative");
        // Only reviews marked positive or negative count. The share is shown once at least three
        // such reviews exist. For example, 2 positive and 1 negative give round(66.67) = 67.
        // Otherwise -1 hides the percentage.
        var pct = pos + neg >= 3 ? (int)Math.Round(100.0 * pos / (pos + neg)) : -1;
        InlineCollection inl = [];
        if (source != "") inl.Add(new Avalonia.Controls.Documents.Run(source));
        // The separator appears only when both the source name and the percentage are shown.
        if (source != "" && pct >= 0) inl.Add(new Avalonia.Controls.Documents.Run(" · "));
        // Shares under 50 are drawn red and 50 or more green.
        if (pct >= 0) inl.Add(new Avalonia.Controls.Documents.Run($"{pct}% положительных")
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Cards.Brush(pct < 50 ? "#FF9D9D" : "#7CE3A8")
        });
        return new TextBlock
        {
            Inlines = inl,
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            Foreground = Tv.Muted2,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3)
        };
    }

    Control Reviews()
    {
        var grid = new Grid { Margin = new Thickness(56, 6, 42, 0) };
        for (var c = 0; c < 2; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 660 });
        // Removes duplicate Ids by keeping the first review with each Id, then keeps at most six,
        // which is three rows of two.
        var show = _reviews.GroupBy(r => r.Id).Select(g => g.First()).Take(6).ToList();
        // Rounds up the row count, so five reviews need three rows.
        for (var r = 0; r < (show.Count + 1) / 2; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < show.Count; i++)
        {
            var rv = show[i];
            var body = new StackPanel { Spacing = 8 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            head.Children.Add(Tv.T(rv.Author, 16, FontWeight.Bold, Tv.White));
            // A rating of zero or less counts as no rating and shows no star.
            if (rv.Rating > 0)
                head.Children.Add(Tv.T("★ " + RuText.Rating(rv.Rating), 14, FontWeight.Bold, Tv.Gold));
            if (rv.Sentiment is "positive" or "negative")
                head.Children.Add(Tv.T(rv.Sentiment == "positive" ? "положительная" : "отрицательная",
                    13, FontWeight.SemiBold, Cards.Brush(rv.Sentiment == "positive" ? "#7CE3A8" : "#FF9D9D")));
            var date = RuText.FullDate(rv.Date);
            if (date != "") head.Children.Add(Tv.T(date, 13, FontWeight.Medium, Tv.Muted));
            body.Children.Add(head);
            // Whether a card is expanded is tracked by review Id in _revOpen. Collapsed text
            // passes 4 as the line argument and open text passes 0.
            var open = _revOpen.Contains(rv.Id);
            var full = Tv.T(rv.Content, 15, FontWeight.Normal, Cards.Brush("#D1FFFFFF"), 0, open ? 0 : 4, 22);
            body.Children.Add(full);
            // The expand or collapse label appears only for text longer than 280 characters,
            // though the whole card toggles on click either way.
            if (rv.Content.Length > 280) body.Children.Add(Tv.T(open ? "Свернуть" : "Читать дальше", 14, FontWeight.Bold, Tv.White));
            var card = new Button
            {
                Content = body,
                Classes = { "vrow" },
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(18, 14),
                Margin = new Thickness(0, 0, 14, 14)
            };
            card.Click += (_, _) =>
            {
                // Remove returns false when the Id is absent, so this one line toggles: it removes
                // an open Id or adds a closed one.
                if (!_revOpen.Remove(rv.Id)) _revOpen.Add(rv.Id);
                RebuildSections();
            };
            Grid.SetRow(card, i / 2);
            Grid.SetColumn(card, i % 2);
            grid.Children.Add(card);
        }
        return grid;
    }

    string AwardsSub()
    {
        var subParts = new List<string>();
        // Counts use the Russian plural forms. For example, 3 wins gives "3 победы". With no wins
        // and no nominations the result is an empty string.
        if (_awardWins > 0) subParts.Add(_awardWins + " " + RuText.Plural(_awardWins, "победа", "победы", "побед"));
        if (_awardNoms > 0) subParts.Add(_awardNoms + " " + RuText.Plural(_awardNoms, "номинация", "номинации", "номинаций"));
        return string.Join(" · ", subParts);
    }

    Control Awards()
    {
        var list = new StackPanel { Spacing = 10, Margin = new Thickness(56, 6, 56, 0), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        // Shows the first six awards unless the full list has been opened.
        foreach (var a in _awardsAll ? _awards : _awards.Take(6))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // A "razzie" award gets a red down marker whatever Won says. Other awards get a filled
            // star for a win and a hollow one for a nomination.
            var mark = a.Key == "razzie" ? "▼" : a.Won ? "★" : "☆";
            row.Children.Add(Tv.T(mark, 16, FontWeight.Bold,
                a.Key == "razzie" ? Cards.Brush("#FF9D9D") : a.Won ? Tv.Gold : Tv.Muted));
            var col = new StackPanel { Spacing = 1 };
            col.Children.Add(Tv.T(a.Title, 16, FontWeight.SemiBold, Tv.White, 0, 2));
            // Joins the status, the year and the For text, dropping empty parts. A year of 0 is
            // left out.
            col.Children.Add(Tv.T(string.Join(" · ", new[] { a.Won ? "Победа" : "Номинация", a.Year > 0 ? a.Year.ToString() : "", a.For }.Where(x => x != "")),
                13.5, FontWeight.Medium, Tv.Muted));
            row.Children.Add(col);
            list.Children.Add(row);
        }
        // The show-all/collapse link exists only when there are more than six awards.
        if (_awards.Count > 6)
        {
            var btn = new Button
            {
                Classes = { "link" },
                Content = Tv.T(_awardsAll ? "Свернуть" : $"Показать все ({_awards.Count})", 14.5, FontWeight.Bold, Tv.White),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-6, 0, 0, 0)
            };
            btn.Click += (_, _) => { _awardsAll = !_awardsAll; RebuildSections(); };
            list.Children.Add(btn);
        }
        return list;
    }

    // 150-wide portrait cards.
    Control PosterRail(List<CatalogItem> items, bool parts)
    {
        // In parts mode each poster gets a badge with its position, and the entry that matches
        // this view's _id and _type is marked as the current one.
        return Tv.Rail(null, items.Select((it, i) =>
        {
            var g = new Grid();
            g.Children.Add(new AsyncImage { Url = it.Poster, Stretch = Stretch.UniformToFill, DecodeWidth = 300 });
            var cur = parts && it.Id == _id && it.Type == _type;
            if (parts)
                g.Children.Add(new Border
                {
                    Background = cur ? Tv.White : Cards.Brush("#C707080D"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(8),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = Tv.T(cur ? "Сейчас" : $"{i + 1} часть", 12, FontWeight.Bold, cur ? Tv.Ink : Tv.White)
                });
            // The ring is placed on ZIndex 100 so it draws above the poster and the badge.
            g.Children.Add(Tv.Ring(12, true).Also(x => x.ZIndex = 100));
            var art = new Border
            {
                Width = 150,
                Height = 225,
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Background = Tv.Glass08,
                Child = g
            };
            var meta = new StackPanel { Width = 150, Spacing = 3, Children = { art } };
            meta.Children.Add(Tv.T(it.Title, 14, FontWeight.SemiBold, Tv.White, 0, 1));
            // Builds a line such as "★ 7,8 · 2010", with the rating's decimal point turned into a
            // comma. A missing rating or year drops that part, and an empty line adds no text
            // block.
            var line = string.Join(" · ", new[] { it.RatingText != "" ? "★ " + it.RatingText.Replace('.', ',') : "", it.Year ?? "" }.Where(x => x != ""));
            if (line != "") meta.Children.Add(Tv.T(line, 12.5, FontWeight.Medium, Tv.Muted));
            var card = new Button { Classes = { "cardbtn" }, Content = meta, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Top };
            card.Click += (_, _) =>
            {
                // Clicking the current part does nothing. Any other card pushes a new details view
                // for that item.
                if (!cur) Nav.Push(new DetailsView(it.Type, it.Id));
            };
            return card;
        }), 225).Root;
    }

    Control EpisodesSection()
    {
        // Later calls return the cached column, so the season and episode renderers update the
        // same controls.
        if (_epsSection is not null) return _epsSection;
        var col = new StackPanel();
        // The header's first child is cast to a TextBlock and taken as the title. That needs
        // RowHeader to return a StackPanel whose first child is its title.
        _epsHead = (StackPanel)Tv.RowHeader("Серии", DetailsText.SeriesSub(_d));
        ((TextBlock)_epsHead.Children[0]).FontSize = 24;
        col.Children.Add(_epsHead);
        // The rail starts empty. Its scroll viewer and items host are stored for the episode
        // renderer to fill.
        var rp = Tv.Rail(null, [], 169, 21);
        _epsScroll = rp.Scroll;
        _epsRailHost = rp.Items;
        col.Children.Add(rp.Root);
        _epsSection = col;
        // RenderSeasons has to run after _epsHead is assigned, or it returns without doing
        // anything.
        RenderSeasons();
        RenderEpisodes();
        return col;
    }

    /// <summary>Season chips with watched counts inside a capsule, or nothing for a single season.</summary>
    void RenderSeasons()
    {
        var d = _d;
        // Does nothing until details are loaded and the episodes header exists.
        if (d is null || _epsHead is null) return;
        // Removes the previous capsule first, so repeated renders don't stack capsules in the
        // header.
        if (_seasonCap is not null) _epsHead.Children.Remove(_seasonCap);
        _seasonCap = null;
        // With fewer than two seasons, the header keeps no chips.
        if (d.Seasons.Count < 2) return;
        var segs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        foreach (var s in d.Seasons)
        {
            var sel = s.Number == _season;
            // Watched entries are keyed "season:episode". For example, "2:5" counts toward season
            // 2.
            var done = s.Episodes.Count(e => _watched.Contains($"{s.Number}:{e.Number}"));
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Tv.T(s.Number == 0 ? "Спецвыпуски" : s.Number + " сезон", 14.5, FontWeight.SemiBold, sel ? Tv.Ink : Cards.Brush("#C7FFFFFF"), 0, 1).Also(t =>
                        t.VerticalAlignment = VerticalAlignment.Center)
                }
            };
            // The done/total counter appears only once at least one episode of a non-empty season
            // is watched.
            if (done > 0 && s.Episodes.Count > 0)
                content.Children.Add(Tv.T($"{done}/{s.Episodes.Count}", 11.5, FontWeight.SemiBold, sel ? Cards.Brush("#8C0B0D14") : Tv.Muted, 0, 1).Also(t =>
                    t.VerticalAlignment = VerticalAlignment.Center));
            var seg = new Button { Classes = { "seg" }, Content = content, Height = 34, CornerRadius = new CornerRadius(17), Padding = new Thickness(15, 0) };
            seg.Classes.Set("sel", sel);
            // Copies the season number into a local so the click handler uses this season's
            // number.
            var n = s.Number;
            // The task is discarded, so the click handler doesn't wait for the season to load.
            seg.Click += (_, _) => _ = SelectSeason(n);
            segs.Children.Add(seg);
        }
        _seasonCap = new Border
        {
            Background = Tv.Glass08,
            CornerRadius = new CornerRadius(21),
            Padding = new Thickness(4),
            Margin = new Thickness(20, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = segs,
                MaxWidth = 700
            }
        };
        _epsHead.Children.Add(_seasonCap);
    }

    async Task SelectSeason(int n)
    {
        // Choosing the season already selected does nothing.
        if (n == _season) return;
        await LoadSeason(n);
        await PreResolve();
    }

}
