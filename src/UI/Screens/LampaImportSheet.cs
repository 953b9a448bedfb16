/*
 * Opens a side sheet that imports a Lampa profile. The source is either a Lampac server, given as
 * an address and an ID, or a CUB account, given as a six-digit code. All state lives in locals of
 * Open that the button handlers capture: cub picks the source, running blocks re-entry, code keeps
 * the normalized CUB code, and imported remembers CUB profiles already moved. Run checks the
 * input, calls Capi.Instance.ImportLampa and shows LampaImport's summary lines. For CUB it also
 * offers a button for each profile not yet imported, and that button calls Run again with the
 * profile's id.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brivebex.UI.Screens;

/// <summary>Боковая шторка «Перенести из Лампы»: сервер Lampac + ID или код CUB (6 цифр).
/// Тексты и разбор итога — LampaImport.</summary>
public static class LampaImportSheet
{
    public static void Open()
    {
        var body = new StackPanel { Spacing = 12 };
        // These flags are shared by every handler below. While running is true, segment clicks and
        // new runs are ignored.
        bool cub = false, running = false;
        var imported = new HashSet<string>();   // профили CUB, уже перенесённые в этой шторке
        // Kept between runs, so a run started from a profile button reuses the code normalized on
        // the first run.
        string? code = null;

        var server = new TextBox { Watermark = "Адрес сервера, https://…", Text = LampaImport.LastServer, FontSize = 16 };
        var id = new TextBox { Watermark = "ID в Лампе", FontSize = 16 };
        var codeBox = new TextBox { Watermark = "Код из 6 цифр", FontSize = 22, MaxLength = 9, TextAlignment = TextAlignment.Center };
        var serverPart = new StackPanel { Spacing = 8, Children = { server, id,
            Tv.T("ID профиля Лампы на том сервере", 13, FontWeight.Medium, Tv.Muted2, 0, 2) } };
        var cubPart = new StackPanel { Spacing = 8, IsVisible = false, Children = { codeBox,
            Tv.T("Получите код на cub.red/add, войдя в свой аккаунт CUB", 13, FontWeight.Medium, Tv.Muted2, 0, 2) } };
        var go = new Button { Classes = { "primary" }, Content = "Перенести", HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var result = new StackPanel { Spacing = 6 };

        // Источник: сервер Lampac или аккаунт CUB.
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Builds one segment button. Clicking it switches the source, moves the "sel" class to
        // itself and clears the previous status and result.
        Button Seg(string text, bool isCub)
        {
            var b = new Button { Classes = { "seg" }, Content = text, Height = 44, CornerRadius = new CornerRadius(22), Padding = new Thickness(18, 0) };
            b.Click += (_, _) =>
            {
                if (running) return;
                cub = isCub;
                // Only the clicked button keeps "sel"; every other button in the row loses it.
                foreach (var x in seg.Children.OfType<Button>()) x.Classes.Set("sel", ReferenceEquals(x, b));
                serverPart.IsVisible = !cub; cubPart.IsVisible = cub;
                status.IsVisible = false; result.Children.Clear();
            };
            // The Lampac server segment starts selected, which matches cub starting as false.
            b.Classes.Set("sel", !isCub);
            return b;
        }
        seg.Children.Add(Seg("Сервер Lampac", false));
        seg.Children.Add(Seg("Аккаунт CUB", true));

        void Say(string text, IBrush fg) { status.Text = text; status.Foreground = fg; status.IsVisible = true; }

        // profile is null for the main button and a CUB profile id for the extra buttons. Only a
        // null profile reads the code box again.
        async Task Run(string? profile)
        {
            if (running) return;
            string? s = null, i = null;
            if (cub)
            {
                if (profile == null) code = LampaImport.NormalizeCode(codeBox.Text ?? "");
                // NormalizeCode returning null means the code was rejected, and nothing is sent.
                if (code == null) { Say("Код — 6 цифр с cub.red/add", Tv.Amber); return; }
            }
            else
            {
                s = (server.Text ?? "").Trim(); i = (id.Text ?? "").Trim();
                if (s == "" || i == "") { Say("Укажите адрес сервера и ID", Tv.Amber); return; }
                // The address is remembered as soon as it passes validation, even if the import
                // then fails.
                LampaImport.LastServer = s;
            }
            // The button stays disabled and running stays true until the finally block, whatever
            // the outcome.
            running = true; go.IsEnabled = false;
            result.Children.Clear();
            Say(LampaImport.Running, Tv.Muted2);
            try
            {
                // In CUB mode the server and ID are null; in server mode the code is null.
                var (r, err) = await Capi.Instance.ImportLampa(s, i, cub ? code : null, profile);
                // A null result with no error code shows the generic failure text.
                if (r == null) { Say(err != null ? LampaImport.ErrorText(err, cub) : LampaImport.Failed, Tv.Amber); return; }
                Say(r.CubProfile is { } cp ? $"Готово — профиль CUB «{cp.Name}»" : "Готово", Tv.Green);
                foreach (var line in LampaImport.Lines(r))
                    result.Children.Add(Tv.T(line, 15, FontWeight.Medium, Tv.Text2, 0, 3));
                // The profile just imported is recorded, so it drops out of the list offered
                // below. Server mode adds nothing because CubProfile is null there.
                if (r.CubProfile is { } cur) imported.Add(cur.Id);
                // Only CUB imports offer other profiles, filtered against every profile imported
                // so far in this sheet.
                var others = cub ? LampaImport.OtherCubProfiles(r, imported) : new();
                if (others.Count > 0)
                    result.Children.Add(Tv.Caps("Другие профили CUB", 11.5, Tv.Muted2).Also(t => t.Margin = new Thickness(0, 10, 0, 0)));
                foreach (var p in others)
                {
                    var b = new Button { Classes = { "ghost" }, Content = $"Перенести и «{p.Name}»", HorizontalAlignment = HorizontalAlignment.Left };
                    // Each button runs the same import for its profile. Because the running guard
                    // is checked first, clicks during a run are ignored.
                    b.Click += (_, _) => _ = Run(p.Id);
                    result.Children.Add(b);
                }
            }
            catch (Exception e)
            {
                Diag.Log("import", e.Message);
                Say(LampaImport.FailureText(e), Tv.Amber);
            }
            finally { running = false; go.IsEnabled = true; }
        }
        go.Click += (_, _) => _ = Run(null);

        body.Children.Add(seg);
        body.Children.Add(serverPart);
        body.Children.Add(cubPart);
        body.Children.Add(go);
        body.Children.Add(status);
        body.Children.Add(result);
        // The subtitle is built from the active profile's name, which is null when no profile is
        // active.
        Modal.ShowSheet("Перенести из Лампы", LampaImport.Subtitle(Session.ActiveProfile?.Name), body,
            "Переносятся избранное и закладки. Повторный перенос не создаёт дублей.");
    }
}
