/*
 * Shows a centred modal card announcing an available release, then downloads and installs it.
 * UpdateBanner listens for Updater.Available and skips a release that is snoozed, or that arrives
 * while the player is visible, unless force is set. It builds a card with a header showing the
 * version and size, scrollable release notes, and a footer with buttons, a progress bar and a
 * status line. ReleaseNotes.Parse turns the raw notes into headings, bullets and paragraphs, and
 * each becomes its own control. "Обновить" downloads with progress and then calls ApplyAndRestart,
 * with a failure at either step re-enabling the buttons for a retry; "Позже" snoozes the version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;
using static Brivebex.Core.Updater;

namespace Brivebex.UI;

/// <summary>Системное обновление — карточка по центру экрана: какая версия и что изменилось
/// рассказаны человеческим языком, без технических подробностей. «Позже» откладывает эту версию,
/// «Обновить» скачивает, ставит обновление и перезапускает приложение. Пока открыт плеер — карточка не показывается.</summary>
public sealed class UpdateBanner : Border
{
    private Release? _rel;

    public UpdateBanner()
    {
        IsVisible = false;
        // Available is subscribed once per banner, and Show is posted to the UI thread so the
        // card's controls are created there whichever thread raises the event.
        Updater.Available += r => Dispatcher.UIThread.Post(() => Show(r));
    }

    public void Show(Release r, bool force = false)
    {
        // force bypasses both the snooze check and the player check below.
        if (!force && Updater.SnoozedFor(r.Version)) return;
        // Пока окно плеера открыто — не перебиваем просмотр всплывающей карточкой.
        if (MainWindow.Instance?.IsPlayerVisible == true && !force) return;
        _rel = r;
        Modal.Show(Build(r), null, 640);
    }

    private Control Build(Release r)
    {
        // Rows are header (Auto), notes (*) and footer (Auto); MaxHeight caps the card so long
        // notes scroll in the middle row instead of pushing the buttons off screen.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            MaxHeight = 720,
        };

        // ── Шапка: ОБНОВЛЕНИЕ BRIVEBEX + крупная версия с размером ──
        var head = new StackPanel { Spacing = 4 };
        head.Children.Add(new TextBlock { Text = "ОБНОВЛЕНИЕ BRIVEBEX", Classes = { "caps" } });
        var vrow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 2, 0, 0) };
        vrow.Children.Add(new TextBlock
        {
            Text = r.Version,
            FontSize = 44, FontWeight = FontWeight.Bold,
            LetterSpacing = -1.5,
        });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        // Size is in bytes, so 52428800 shows as "50 МБ"; the "0" format rounds to whole
        // megabytes, and the chip is omitted when the size is unknown (0 or less).
        if (r.Size > 0) meta.Children.Add(Chip($"{r.Size / (1024.0 * 1024.0):0} МБ"));
        meta.Children.Add(Chip("у вас " + Config.Version, dim: true));
        vrow.Children.Add(meta);
        head.Children.Add(vrow);
        head.Children.Add(new TextBlock
        {
            Text = "Обновление установится за полминуты и перезапустит приложение. Ваши настройки и вход сохранятся.",
            Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 14,
            Margin = new Thickness(0, 6, 0, 0),
        });

        root.Children.Add(head);

        // ── Тело: человеческие заметки к релизу (заголовки, абзацы, пункты) ──
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 16, 0) };
        body.Children.Add(new TextBlock { Text = "ЧТО НОВОГО", Classes = { "caps" }, Margin = new Thickness(0, 0, 0, 4) });
        // Each parsed paragraph adds exactly one child to body, which the empty check below relies
        // on.
        foreach (var p in ReleaseNotes.Parse(r.Notes))
        {
            switch (p.Kind)
            {
                case ReleaseNotes.Kind.Heading:
                    body.Children.Add(new TextBlock { Text = p.Text, FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
                    break;
                case ReleaseNotes.Kind.Bullet:
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
                    // The 18px first column holds a 6px round dot that stands in for the bullet
                    // marker, aligned to the text's first line.
                    grid.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Brushes.White, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 8, 0, 0) });
                    var body15 = new TextBlock { Text = p.Text, TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 22, Foreground = Controls.Cards.Brush("#D5D8E3") };
                    Grid.SetColumn(body15, 1);
                    grid.Children.Add(body15);
                    body.Children.Add(grid);
                    break;
                default:
                    body.Children.Add(new TextBlock { Text = p.Text, TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 22, Foreground = Controls.Cards.Brush("#D5D8E3") });
                    break;
            }
        }
        // Only the "ЧТО НОВОГО" caption is present, meaning Parse returned nothing, so a generic
        // line is shown instead of an empty section.
        if (body.Children.Count == 1)
            body.Children.Add(new TextBlock { Text = "Исправления и улучшения.", Classes = { "muted" }, FontSize = 15 });

        // Градиент внизу подсказывает, что ниже есть ещё текст (виден, только пока есть что прокрутить).
        var sv = new ScrollViewer { Content = body, Margin = new Thickness(0, 18, 0, 0), VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var fade = new Border
        {
            Height = 36, VerticalAlignment = VerticalAlignment.Bottom,
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse("#00161922"), 0), new GradientStop(Color.Parse("#F5161922"), 1) } },
            IsHitTestVisible = false,
        };
        var wrap = new Grid();
        wrap.Children.Add(sv);
        wrap.Children.Add(fade);
        // The fade hides once within 2px of the bottom. For example, with extent 900 and viewport
        // 600 the limit is 298, so offset 250 keeps it visible and offset 298 hides it.
        void UpdateFade(object? sender, ScrollChangedEventArgs e) => fade.IsVisible = sv.Offset.Y < sv.Extent.Height - sv.Viewport.Height - 2.0;
        sv.ScrollChanged += UpdateFade;
        // On resize the check only asks whether the content overflows at all, so short notes never
        // show the fade.
        sv.SizeChanged += (_, _) => fade.IsVisible = sv.Extent.Height > sv.Viewport.Height + 2.0;
        Grid.SetRow(wrap, 1);
        root.Children.Add(wrap);

        // ── Действия: ПОЗЖЕ (тихо) · ОБНОВИТЬ (основная) ──
        var go = new Button { Content = "Обновить", Classes = { "primary" }, MinWidth = 160, Padding = new Thickness(26, 13) };
        var later = new Button { Content = "Позже", Classes = { "ghost" } };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, MinHeight = 6, CornerRadius = new CornerRadius(3), IsVisible = false };
        var status = new TextBlock { Classes = { "muted" }, FontSize = 13, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        acts.Children.Add(later);
        acts.Children.Add(go);
        var foot = new StackPanel { Spacing = 10, Margin = new Thickness(0, 18, 0, 0) };
        foot.Children.Add(bar);
        foot.Children.Add(status);
        foot.Children.Add(acts);
        Grid.SetRow(foot, 2);
        root.Children.Add(foot);

        // Snoozing makes SnoozedFor true for this version, so later Available events for it are
        // ignored unless Show is forced.
        later.Click += (_, _) => { Updater.Snooze(r.Version); Modal.Close(); };
        go.Click += async (_, _) =>
        {
            // Both buttons stay disabled during download and install so a second download or a
            // snooze cannot start mid-update.
            go.IsEnabled = later.IsEnabled = false;
            go.Content = "Скачиваю…";
            bar.IsVisible = true;
            status.IsVisible = true;
            status.Text = "Загрузка обновления…";
            // Progress<T> captures the UI synchronisation context here, so the callback can touch
            // controls. p is treated as a fraction: 0.42 sets the bar to 42 and the text to "42%".
            var ok = await Updater.Download(r, new Progress<double>(p =>
            {
                bar.Value = p * 100;
                status.Text = $"Загрузка… {p * 100:0}%";
            }));
            // On failure the handler restores the buttons and shows Updater.Status. Clicking
            // "Повторить" reruns this whole handler from the download.
            if (!ok) { go.IsEnabled = later.IsEnabled = true; go.Content = "Повторить"; status.Text = Updater.Status; bar.IsVisible = false; return; }
            // Архив цел — устанавливаем и перезапускаем сами, без повторного клика.
            bar.IsIndeterminate = true;
            status.Text = "Проверено, устанавливаю и перезапускаю…";
            go.Content = "Устанавливаю…";
            // Awaiting yields the UI thread so the new status and indeterminate bar can render
            // before ApplyAndRestart runs synchronously.
            await Task.Delay(400);
            // A null result means success; any string is shown as the error and the buttons come
            // back for a retry.
            var err = Updater.ApplyAndRestart();
            if (err != null) { bar.IsIndeterminate = false; bar.IsVisible = false; go.IsEnabled = later.IsEnabled = true; go.Content = "Повторить"; status.Text = err; }
        };
        // Build returns root before Modal.Show attaches it, so focus is deferred at Background
        // priority until the card is in the visual tree.
        Dispatcher.UIThread.Post(() => go.Focus(), DispatcherPriority.Background);
        return root;
    }

    /// <summary>Мини-чип: белый или приглушённый (dim).</summary>
    private static Control Chip(string text, bool dim = false) =>
        new Border
        {
            Background = Controls.Cards.Brush(dim ? "#14FFFFFF" : "#FFFFFF"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 4),
            Child = new TextBlock
            {
                Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold,
                Foreground = Controls.Cards.Brush(dim ? "#9298AD" : "#0B0C10"),
            },
        };
}

/// <summary>Нарезалка заметок к релизу в человеческие абзацы. Релиз может прислать
/// список с дефисами, заголовки «## …» или несколько строк — тогда разбираем построчно.
/// Сплошной текст в одну строку режем по границам предложений (после .!?…), короткие
/// куски приклеиваем к предыдущему и рисуем каждый как отдельный пункт с точкой.</summary>
public static class ReleaseNotes
{
    /// <summary>
    /// One rendered block of the notes: its kind picks the styling in UpdateBanner.Build.
    /// </summary>
    public sealed record Para(Kind Kind, string Text);
    public enum Kind { Paragraph, Bullet, Heading }

    /// <summary>
    /// Returns an empty list for null or blank input. Otherwise it picks line-based parsing when
    /// there is markup or more than one non-empty line, and sentence splitting for a single plain
    /// line.
    /// </summary>
    public static List<Para> Parse(string? raw)
    {
        var list = new List<Para>();
        // Removing '\r' lets CRLF text split cleanly on '\n' without trailing carriage returns.
        var text = (raw ?? "").Replace("\r", "").Trim();
        if (text == "") return list;
        // Разметка в самом тексте (дефисы/заголовки) или несколько строк → разбираем построчно.
        var lines = text.Split('\n');
        // A single line that starts with a marker still takes the line-based path, so "- Fix"
        // becomes one bullet rather than a sentence-split paragraph.
        if (lines.Any(l => l.TrimStart().StartsWith("#") || l.TrimStart().StartsWith("- ") || l.TrimStart().StartsWith("* ") || l.TrimStart().StartsWith("• ")) || lines.Count(l => l.Trim() != "") > 1)
        {
            foreach (var l in lines)
            {
                var t = l.Trim();
                if (t == "") continue;
                // "## Fixes" becomes the heading "Fixes"; every leading '#' is stripped, whatever
                // the level.
                if (t.StartsWith("#")) list.Add(new(Kind.Heading, t.TrimStart('#').Trim()));
                else if (t.StartsWith("- ") || t.StartsWith("* ") || t.StartsWith("• ")) list.Add(new(Kind.Bullet, t[2..].Trim()));
                else list.Add(new(Kind.Paragraph, t));
            }
            return list;
        }
        // Сплошной текст без разметки → режем по концам предложений и рисуем точками.
        var sents = System.Text.RegularExpressions.Regex.Split(text, @"(?<=[.!?…])\s+(?=[А-ЯA-Z«])");
        string? acc = null;
        foreach (var s in sents)
        {
            // A piece shorter than 40 characters is glued onto the one before it. The first piece
            // always starts a bullet, so pieces of 50, 10 and 60 characters give two bullets:
            // 50+10 and 60.
            if (acc != null && s.Length < 40) acc += " " + s;
            else { if (acc != null) list.Add(new(Kind.Bullet, acc)); acc = s; }
        }
        // The last accumulated bullet is flushed here because the loop only adds a bullet when the
        // next long piece starts.
        if (acc != null) list.Add(new(Kind.Bullet, acc));
        return list;
    }
}
