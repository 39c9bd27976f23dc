/*
 * Shows the installed version and the release history downloaded from the site. The form opens at
 * once with a placeholder text. Its Load handler fetches the history through ReleaseNotes.Load,
 * then shows a download link if ReleaseNotes.Newer finds a later version. It finally writes each
 * release into the rich text box with its own fonts and colours. Network or parse failures replace
 * the text with a message and stop there.
 */
using System.Diagnostics;
using DrawFont = System.Drawing.Font;

namespace PriteTro.App;

/// <summary>«Что нового»: история версий программы, загруженная с сайта.</summary>
sealed class NotesForm : Form
{
    /// <summary>Версия уже работающей программы. <see cref="Application.ProductVersion"/> несёт ещё и хэш коммита.</summary>
    public static Version Current =>
        Version.Parse(Application.ProductVersion.Split('+')[0]);

    /// <summary>
    /// Layout, top to bottom: the headline, the hidden "newer version" link, the history, and a
    /// link to the full history pinned to the bottom edge.
    /// </summary>
    public NotesForm(Uri server)
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "Что нового в IXVERIO Cloud для Windows";
        Icon = TrayApp.AppIcon;
        Font = new DrawFont("Segoe UI", 9.5f);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(560, 520);
        MinimumSize = new Size(420, 320);
        BackColor = Color.White;

        var headline = new Label
        {
            Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 8, 12, 0),
            Font = new DrawFont("Segoe UI", 11f, FontStyle.Bold),
            Text = $"Установлена версия {Current}"
        };

        // Ссылка на скачивание, когда на сайте версия новее.
        var newer = new LinkLabel
        {
            Dock = DockStyle.Top, Height = 26, Padding = new Padding(12, 2, 12, 0),
            Visible = false
        };

        var text = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true,
            BorderStyle = BorderStyle.None, BackColor = Color.White,
            Font = new DrawFont("Segoe UI", 10f),
            Text = "Загружаю историю версий с сайта…"
        };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 12) };
        body.Controls.Add(text);

        var all = new LinkLabel
        {
            Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(12, 4, 12, 0),
            Text = "Вся история версий на сайте"
        };
        all.LinkClicked += delegate
        {
            Process.Start(new ProcessStartInfo(new Uri(server, "changes.html#windows").ToString()) { UseShellExecute = true });
        };

        // Сверху вниз: заголовок, плашка «доступна новая», журнал и кнопка на сайт, которая прилипает к низу окна.
        Controls.AddRange(new Control[] { body, all, newer, headline });

        newer.LinkClicked += delegate
        {
            Process.Start(new ProcessStartInfo(new Uri(server, "ixverio-cloud-sync.exe").ToString()) { UseShellExecute = true });
        };

        // Runs once, when the form is first shown. Until the download finishes, the text box keeps
        // its placeholder.
        Load += async delegate
        {
            IReadOnlyList<ReleaseNotes.Release> releases;
            try
            {
                // If the download fails, the catch below writes its own message in place of the
                // history, and the download link stays hidden.
                releases = await ReleaseNotes.Load(server);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or
                                         System.Text.Json.JsonException or InvalidOperationException)
            {
                text.Text = "Не удалось загрузить историю версий: нет связи с сайтом. Попробуйте позже.";
                return;
            }

            // Плашка «есть новее» только когда сайт говорит о версии выше установленной.
            ReleaseNotes.Release? next = ReleaseNotes.Newer(releases, Current);
            if (next is not null)
            {
                newer.Text = $"На сайте есть новая версия {next.Version}. Скачать";
                // Only the trailing word "Скачать" becomes clickable: the link area starts at its
                // length subtracted from the total length of the text.
                newer.LinkArea = new LinkArea(newer.Text.Length - "Скачать".Length, "Скачать".Length);
                newer.Visible = true;
            }

            text.Clear();
            if (releases.Count == 0)
            {
                text.Text = "История версий программы на сайте пока пуста.";
                return;
            }

            // Each release is written as a bold header, a grey date, its bullet lines in black, an
            // optional grey note, and a blank line. SelectionFont and SelectionColor set before
            // each AppendText decide how the appended text is styled.
            foreach (ReleaseNotes.Release r in releases)
            {
                text.SelectionFont = new DrawFont("Segoe UI", 11f, FontStyle.Bold);
                // Version's == compares the components, so the release matching the parsed
                // installed version is marked as installed.
                text.AppendText($"Версия {r.Version}{(r.Version == Current ? " (установлена)" : "")}");
                text.SelectionFont = new DrawFont("Segoe UI", 9.5f);
                text.SelectionColor = Color.DimGray;
                text.AppendText("   " + r.Date + "\n");
                text.SelectionColor = Color.Black;
                text.SelectionFont = new DrawFont("Segoe UI", 10f);
                foreach (string line in r.Added)
                    text.AppendText("  •  " + line + "\n");
                if (r.Note is { } note)
                {
                    text.SelectionColor = Color.DimGray;
                    text.AppendText("  " + note + "\n");
                    text.SelectionColor = Color.Black;
                }
                text.AppendText("\n");
            }
            // Moving the caret back to the start leaves the box at the first release rather than
            // at the end of the appended text.
            text.Select(0, 0);
        };
    }
}
