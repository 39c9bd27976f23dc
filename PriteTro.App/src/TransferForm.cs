using System.Diagnostics;
using System.Drawing.Drawing2D;
using PriteTro.Transfer;
using PriteTro.Transfer.Protocol;

namespace PriteTro.App;

/// <summary>
/// «Передача по Wi-Fi»: приём файлов с телефона включается и выключается здесь; видно, куда они
/// приходят, какие телефоны приняты и что уже получено.
/// </summary>
internal sealed class TransferForm : Form
{
    /// <summary>
    /// These read the owner's current state on every Fill, so the window never holds its own copy
    /// of the transfer, the folder or the switch.
    /// </summary>
    private readonly Func<WifiTransfer?> wifi;
    private readonly Func<string?> folder;
    private readonly Func<bool> on;
    private readonly Func<bool, Task> turn;
    /// <summary>
    /// The owner's list, shown as it is. Fill reads it and never changes it.
    /// </summary>
    private readonly List<Received> received;
    private readonly CheckBox toggle = new() { Text = "Принимать файлы с телефона", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label state = new() { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Color.DimGray };
    private readonly Label where = new() { AutoSize = false, Width = 360, Height = 22, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListView phones = new() { Width = 460, Height = 100, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly ListView files = new() { Width = 460, Height = 150, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private KnownPhones? watched;
    /// <summary>
    /// Set while Fill writes toggle.Checked in code, so the CheckedChanged handler does not treat
    /// that write as a user asking to switch.
    /// </summary>
    private bool filling;

    public TransferForm(Func<WifiTransfer?> wifi, Func<string?> folder, Func<bool> on, Func<bool, Task> turn, List<Received> received)
    {
        this.wifi = wifi;
        this.folder = folder;
        this.on = on;
        this.turn = turn;
        this.received = received;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "Передача по Wi-Fi";
        Icon = Symbol;
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(16);
        BackColor = Color.White;

        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        head.Controls.Add(new PictureBox { Image = Picture(64), SizeMode = PictureBoxSizeMode.Zoom, Width = 36, Height = 36 });
        head.Controls.Add(toggle);
        toggle.Margin = new Padding(8, 8, 3, 3);
        col.Controls.Add(head);
        col.Controls.Add(state);

        var folderLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        folderLine.Controls.Add(new Label { Text = "Папка:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        folderLine.Controls.Add(where);
        TrayApp.Button(folderLine, "Открыть", OpenFolder);
        col.Controls.Add(folderLine);

        col.Controls.Add(new Label { Text = "Принятые телефоны", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3) });
        phones.Columns.Add("Телефон", 260);
        phones.Columns.Add("Принят", 170);
        col.Controls.Add(phones);
        var phoneButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        TrayApp.Button(phoneButtons, "Забыть", () =>
        {
            // Tag holds the DeviceId put there by Fill. When reception is off, wifi() is null and
            // nothing is forgotten.
            foreach (var id in phones.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToList())
                wifi()?.Phones.Forget(id);
        });
        TrayApp.Button(phoneButtons, "Забыть все", () => wifi()?.Phones.Clear());
        col.Controls.Add(phoneButtons);

        col.Controls.Add(new Label { Text = "Получено", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3) });
        files.Columns.Add("Время", 60);
        files.Columns.Add("С телефона", 140);
        files.Columns.Add("Файл", 230);
        files.DoubleClick += (_, _) =>
        {
            // Tag holds the full saved path. A file that has since been moved or deleted is
            // skipped without a message.
            if (files.SelectedItems.Count == 1 && files.SelectedItems[0].Tag is string path && File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        };
        col.Controls.Add(files);
        Controls.Add(col);

        // The switch only asks; the state line follows what the transfer then reports.
        toggle.CheckedChanged += async (_, _) =>
        {
            if (filling) return;
            toggle.Enabled = false;
            try { await turn(toggle.Checked); }
            finally { toggle.Enabled = true; }
            // Fill runs after turn completes, so the checkbox follows on() again and unchecks if
            // reception did not stay on.
            Fill();
        };
        // Unsubscribing on close keeps KnownPhones from calling back into a closed window.
        FormClosed += (_, _) => Watch(null);
        Fill();
    }

    /// <summary>Shows where the transfer stands now; called whenever it changes.</summary>
    public void Fill()
    {
        // The owner may call Fill after this window has been closed and disposed. In that case
        // nothing is drawn.
        if (IsDisposed) return;
        var w = wifi();
        filling = true;
        toggle.Checked = on();
        filling = false;
        var target = folder();
        // A missing folder outranks every transfer state, and no state is shown while the folder
        // is missing.
        state.Text = target is null
            ? "Папка «С телефона» в Загрузках оказалась внутри диска IXVERIO Cloud, приём невозможен."
            : w is null ? "Приём выключен. Включите его, чтобы отправлять файлы с телефона на этот компьютер."
            : w.State switch
            {
                WifiTransfer.Ready.Listening => $"Готов к приёму. Адреса: {string.Join(", ", w.Addresses)}, порт {w.Receiver?.Port}.",
                WifiTransfer.Ready.Offline => "Ждёт связи с сервером IXVERIO, чтобы телефоны нашли этот компьютер.",
                WifiTransfer.Ready.NoNetwork => "Нет домашней сети: подключите компьютер к Wi-Fi или кабелем.",
                WifiTransfer.Ready.Failed => "Не удалось начать приём: порт занят другой программой.",
                _ => "Включается…",
            };
        where.Text = target ?? "—";

        // Fill runs on every change, so Watch must tolerate being called again with the same list.
        Watch(w?.Phones);
        phones.BeginUpdate();
        phones.Items.Clear();
        foreach (var p in w?.Phones.All ?? [])
            phones.Items.Add(new ListViewItem([p.Name, p.AcceptedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")]) { Tag = p.DeviceId });
        phones.EndUpdate();

        files.BeginUpdate();
        files.Items.Clear();
        foreach (var r in received)
            files.Items.Add(new ListViewItem([r.At.ToString(r.At.Date == DateTime.Today ? "HH:mm" : "dd.MM"), r.From, Path.GetFileName(r.Path)]) { Tag = r.Path });
        files.EndUpdate();
    }

    /// <summary>Keeps the list of phones current while this window is open.</summary>
    private void Watch(KnownPhones? list)
    {
        // Calling Watch again with the same list does nothing, so the handler is never subscribed
        // twice.
        if (list == watched) return;
        if (watched is not null) watched.Changed -= Changed;
        watched = list;
        if (list is not null) list.Changed += Changed;
    }

    private void Changed()
    {
        // Changed can arrive from another thread, so Fill is posted to the UI thread. It is
        // skipped before the handle exists or after disposal, because BeginInvoke would throw
        // then.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(Fill);
    }

    private void OpenFolder()
    {
        // With no usable folder there is nothing to open.
        if (folder() is not { } path) return;
        // The folder is created first, so Explorer can open it even before the first file arrives.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>The window's and the question's icon.</summary>
    public static Icon Symbol { get; } = Icon.FromHandle(Picture(32).GetHicon());

    /// <summary>A phone with Wi-Fi waves on a blue circle, drawn at any size.</summary>
    public static Bitmap Picture(int size)
    {
        var bm = new Bitmap(size, size);
        using var g = Graphics.FromImage(bm);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // All drawing below uses a 64-unit grid. For example, size 32 scales every coordinate by
        // 0.5.
        g.ScaleTransform(size / 64f, size / 64f);
        using (var blue = new SolidBrush(Color.FromArgb(0x25, 0x63, 0xEB)))
            g.FillEllipse(blue, 0, 0, 63, 63);
        using var white = new Pen(Color.White, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawRectangle(white, 20, 26, 16, 26);
        g.FillEllipse(Brushes.White, 26, 45, 4, 4);
        foreach (var r in new[] { 8, 16 })
            g.DrawArc(white, 44 - r, 22 - r, 2 * r, 2 * r, 270, 90);
        return bm;
    }
}
