/*
 * Runs a Windows Forms tray application that keeps a local folder in sync with a cloud account,
 * shows that folder as a virtual drive, copies extra chosen folders to the cloud, and receives
 * files over the local network. The TrayApp context builds one main window, and Begin signs in,
 * mounts the drive and starts two background Runner loops: one for DiskSync and one for
 * FolderCopy. Both loops share one cancellation token, which Stop cancels and then awaits.
 * Background events reach the UI in two ways: through window.BeginInvoke, or through the volatile
 * statusNow and moved fields, which the 500 ms Refresh timer reads on the UI thread. Settings are
 * immutable records; each change builds a new copy with a with-expression and saves it to the home
 * folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PriteTro.Transfer;
using PriteTro.Transfer.Protocol;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace PriteTro.App;

/// <summary>«Облачный диск IXVERIO»: иконка в трее.</summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Used as the window title, tray tooltip prefix and message box caption. The drive's own
    /// volume label is held in driveName instead.
    /// </summary>
    private const string DriveLabel = "IXVERIO Cloud";
    /// <summary>
    /// Accent colour shared by the main button and the letter-avatar background drawn in Round.
    /// </summary>
    private static readonly Color Blue = Color.FromArgb(0x25, 0x63, 0xEB);

    /// <summary>
    /// Device name built from the fixed prefix plus the machine name.
    /// </summary>
    public static string DeviceName => "Windows " + Environment.MachineName;

    /// <summary>
    /// Volume label handed to VirtualDrive; UpdateSpace replaces it with a label built from the
    /// space figures and relabels the mounted drive.
    /// </summary>
    private string driveName = StatusText.DriveLabel();

    /// <summary>
    /// Folder holding session.dat and the saved settings; every settings.Save call writes here.
    /// </summary>
    private readonly string home;
    /// <summary>
    /// Replaced, never mutated: each change makes a new record with a with-expression and usually
    /// saves it at once.
    /// </summary>
    private AppSettings settings;
    private readonly CloudApi api;
    /// <summary>
    /// Created visible with the plain application icon. Refresh swaps in the badged icon for the
    /// current mood.
    /// </summary>
    private readonly NotifyIcon tray = new() { Icon = AppIcon, Text = DriveLabel, Visible = true };
    /// <summary>
    /// One prebuilt badged icon per Mood value. Refresh compares by reference and only reassigns
    /// when the mood actually changes.
    /// </summary>
    private readonly Dictionary<StatusText.Mood, Icon> icons;
    /// <summary>
    /// Disabled first item of the tray menu; Refresh mirrors the status text into it, cut to 70
    /// characters.
    /// </summary>
    private readonly ToolStripMenuItem statusLine = new("Запуск…") { Enabled = false };
    /// <summary>
    /// Tray twin of the pause checkbox; clicking it only flips the checkbox, so the checkbox
    /// handler stays the one place that stops or starts sync.
    /// </summary>
    private readonly ToolStripMenuItem pauseItem = new("Пауза");
    private readonly Form window;
    private readonly Label status = new()
        { AutoSize = true, MaximumSize = new Size(570, 0), MinimumSize = new Size(570, 0), Font = new Font("Segoe UI", 10.5f) };
    private readonly PictureBox avatar = new() { Width = 40, Height = 40, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private readonly Label who = new()
        { AutoSize = false, Width = 280, Height = 20, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true,
          Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly LinkLabel profileLink = new()
        { Text = "Профиль на сайте", AutoSize = false, Width = 280, Height = 18, TextAlign = ContentAlignment.MiddleRight, Visible = false };
    private readonly Panel dot = new() { Width = 12, Height = 12, Margin = new Padding(3, 7, 6, 3) };
    private readonly Label space = new()
        { AutoSize = false, Dock = DockStyle.Fill, Height = 22, AutoEllipsis = true, Margin = new Padding(3, 3, 0, 0) };
    private readonly LinkLabel buy = new()
        { Text = "Купить место", AutoSize = true, Visible = false, Anchor = AnchorStyles.Right, Margin = new Padding(6, 3, 3, 0) };
    private readonly Label copyLine = new()
        { AutoSize = false, Width = 300, Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Scale 0..1000 so a fraction of the quota can be shown in tenths of a percent.
    /// </summary>
    private readonly ProgressBar spaceBar = new() { Width = 600, Height = 10, Maximum = 1000 };
    private readonly Label current = new()
        { AutoSize = false, Width = 600, Height = 22, AutoEllipsis = true, ForeColor = Color.DimGray };
    /// <summary>
    /// Per-file transfer progress, also on a 0..1000 scale, filled by Refresh from the moved
    /// snapshot.
    /// </summary>
    private readonly ProgressBar bar = new() { Width = 600, Height = 10, Maximum = 1000 };
    /// <summary>
    /// Mass-delete confirmation strip, hidden until a pass ends in ConfirmDelete; Hold fills its
    /// text and buttons.
    /// </summary>
    private readonly Panel holdPanel = new()
        { Width = 600, Height = 84, BackColor = Color.FromArgb(255, 243, 224), Visible = false };
    private readonly Label holdText = new() { AutoSize = false, Width = 415, Height = 78, Location = new Point(8, 4) };
    private readonly Button archive = new() { Width = 165, Height = 28, Location = new Point(428, 4) };
    private readonly Button keep = new() { Text = "Оставить в облаке", Width = 165, Height = 28, Location = new Point(428, 36) };
    /// <summary>
    /// Recent activity list; each row's Tag holds its Activity so the share menu can read the cloud
    /// node behind the row.
    /// </summary>
    private readonly ListView recent = new()
        { Width = 600, Height = 170, View = View.Details, FullRowSelect = true, MultiSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly ComboBox letterBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly Label folderLabel = new()
        { AutoSize = false, Width = 290, Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly CheckBox startWithWindows = new() { Text = "Запускать вместе с Windows", AutoSize = true };
    private readonly CheckBox pause = new() { Text = "Пауза", AutoSize = true, Margin = new Padding(12, 8, 3, 3) };
    /// <summary>
    /// Half-second UI timer that drives Refresh; it starts in the constructor and is never stopped.
    /// </summary>
    private readonly WinFormsTimer refresh = new() { Interval = 500 };

    /// <summary>
    /// In-memory activity history, newest first, capped at 50 entries. Remember and FillRecent add
    /// to it; ShowRecent displays the first 30.
    /// </summary>
    private readonly List<Activity> activities = new();
    /// <summary>
    /// Token source shared by both runners of the current session. It is null while stopped or
    /// paused.
    /// </summary>
    private CancellationTokenSource? stop;
    /// <summary>
    /// Task running the sync runner loop; Stop and Quit await it.
    /// </summary>
    private Task? running;
    private Runner? runner;
    /// <summary>
    /// Kept after Stop clears the runners, so ShowGone and ConfirmDeletes keep working on the last
    /// engine built.
    /// </summary>
    private DiskSync? engine;
    private Task? copying;
    private Runner? copyRunner;
    private FolderCopy? copier;
    /// <summary>
    /// Outcome of the last copy pass, read by CopyShown. It is cleared when the copy folders change
    /// or on sign-out.
    /// </summary>
    private PassResult? copyResult;
    private FileSystemWatcher? watcher;
    /// <summary>
    /// Drive letter actually mounted, or null when mounting failed or after sign-out.
    /// </summary>
    private char? letter;
    private WifiTransfer? wifi;
    private TransferForm? wifiWindow;
    /// <summary>
    /// Files received over Wi-Fi, newest first, capped at 200. The same list instance is handed to
    /// TransferForm.
    /// </summary>
    private readonly List<Received> received = new();
    private readonly Label wifiLine = new()
        { AutoSize = false, Width = 420, Height = 22, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Passed to WifiTransfer.Start along with the usual port.
    /// </summary>
    private readonly bool wifiLocal;
    /// <summary>
    /// Written from background threads by the engines' Moved events and read by Refresh; volatile
    /// so the UI thread sees the latest reference.
    /// </summary>
    private volatile Progress? moved;
    /// <summary>
    /// Latest status sentence set by Say from any thread; Refresh copies it into the label, tray
    /// menu and tooltip.
    /// </summary>
    private volatile string? statusNow;
    private StatusText.Mood mood = StatusText.Mood.Working;
    /// <summary>
    /// Result of the last sync pass, used by UpdateSpace to redo a cloud-full status once fresh
    /// space figures arrive.
    /// </summary>
    private PassResult? last;
    /// <summary>
    /// Cloud usage and quota in bytes; null until the first successful UpdateSpace, and a null
    /// limit means no quota.
    /// </summary>
    private long? spaceUsed, spaceLimit;
    /// <summary>
    /// True while FillLetters rebuilds the combo box, so the SelectedIndexChanged handler does not
    /// treat the rebuild as a user choice.
    /// </summary>
    private bool letterLoading;

    public TrayApp(string home, AppSettings settings, bool background, EventWaitHandle show, bool wifiLocal = false)
    {
        this.wifiLocal = wifiLocal;
        this.home = home;
        this.settings = settings;
        // The session is kept in session.dat under home through a DPAPI-backed store, so a saved
        // sign-in survives restarts.
        api = new CloudApi(settings.Server, new DpapiSessionStore(Path.Combine(home, "session.dat")));
        // Builds one badge icon per Mood up front, so Refresh never has to draw.
        icons = Enum.GetValues<StatusText.Mood>().ToDictionary(m => m, Badge);

        window = BuildWindow();
        // Reading Handle creates the native window; BeginInvoke throws until a handle exists, and
        // it is called below and by background callbacks.
        _ = window.Handle; // окно должно быть создано до первого события таймера

        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add(statusLine);
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        tray.ContextMenuStrip.Items.Add("Открыть диск", null, (_, _) => OpenDisk());
        tray.ContextMenuStrip.Items.Add("Открыть сайт", null, (_, _) => OpenSite());
        tray.ContextMenuStrip.Items.Add("Окно программы", null, (_, _) => Show());
        tray.ContextMenuStrip.Items.Add("Проверить сейчас", null, (_, _) => CheckNow());
        tray.ContextMenuStrip.Items.Add("Удалённые в облаке…", null, (_, _) => ShowGone());
        tray.ContextMenuStrip.Items.Add("Что нового", null, (_, _) => ShowNotes());
        tray.ContextMenuStrip.Items.Add(pauseItem);
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        tray.ContextMenuStrip.Items.Add("Закрыть программу", null, (_, _) => Quit());
        // The tray item only toggles the checkbox; the checkbox's CheckedChanged handler does the
        // real stop or start.
        pauseItem.Click += (_, _) => pause.Checked = !pause.Checked;
        tray.DoubleClick += (_, _) => OpenDisk();

        refresh.Tick += (_, _) => Refresh();
        refresh.Start();
        SystemEvents.SessionEnding += (_, e) =>
            Log.Info($"Программа закрыта: Windows {(e.Reason == SessionEndReasons.SystemShutdown ? "выключается" : "завершает сеанс")}, процесс {Environment.ProcessId}");
        // Waits on the named event forever and, because executeOnlyOnce is false, re-arms after
        // each signal, so every signal brings the window forward on the UI thread.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => window.BeginInvoke(Show), null, -1, false);
        // Refreshes the autostart entry's path before the checkbox reads Autostart.On; setting
        // Checked then fires the handler, which writes the same value back.
        Autostart.KeepPathCurrent();
        startWithWindows.Checked = Autostart.On;

        // Deferred until the message loop runs, so the login dialog and the first Begin happen
        // inside the running application.
        window.BeginInvoke(async () =>
        {
            // A background (autostart) launch stays in the tray only when a session already
            // exists; otherwise the window opens so the user can sign in.
            if (!background || !api.SignedIn)
                Show();
            await Begin(firstStart: true);
        });
    }

    public static Icon AppIcon { get; } =
        (Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null) ?? SystemIcons.Application;

    /// <summary>Значок трея: логотип с цветной меткой состояния в углу.</summary>
    private static Icon Badge(StatusText.Mood m)
    {
        using var bm = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bm))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(new Icon(AppIcon, 32, 32), new Rectangle(0, 0, 32, 32));
            // The same four colours appear in Refresh for the status dot; anything other than
            // Good, Working and Warning falls back to red.
            var color = m switch
            {
                StatusText.Mood.Good => Color.FromArgb(22, 163, 74),
                StatusText.Mood.Working => Color.FromArgb(59, 130, 246),
                StatusText.Mood.Warning => Color.FromArgb(245, 158, 11),
                _ => Color.FromArgb(220, 38, 38),
            };
            // A white disc 15 px wide with an 11 px coloured disc inset by 2 px leaves a white
            // ring around the badge at the bottom-right corner.
            g.FillEllipse(Brushes.White, 17, 17, 15, 15);
            using var b = new SolidBrush(color);
            g.FillEllipse(b, 19, 19, 11, 11);
        }
        // Converts the drawn bitmap to an icon through a native icon handle.
        return Icon.FromHandle(bm.GetHicon());
    }

    /// <summary>Окно программы: дружелюбный список вместо лога.</summary>
    private Form BuildWindow()
    {
        // DPI scaling against a 96-DPI baseline keeps the fixed pixel sizes below in proportion on
        // high-DPI screens.
        var form = new Form
        {
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96, 96),
            Text = DriveLabel,
            Icon = AppIcon,
            Font = new Font("Segoe UI", 9.5f),
            FormBorderStyle = FormBorderStyle.FixedSingle,
            MaximizeBox = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = FormStartPosition.CenterScreen,
            Padding = new Padding(16),
            BackColor = Color.White,
        };
        var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        var top = new Panel { Width = 606, Height = 48 };
        top.Controls.Add(new PictureBox
        {
            Image = AppIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Width = 44, Height = 44, Location = new Point(3, 2),
        });
        top.Controls.Add(new Label
        {
            Text = DriveLabel, AutoSize = true, Font = new Font("Segoe UI", 16f, FontStyle.Bold), Location = new Point(52, 8),
        });
        // Avatar sits at the top panel's right edge; the name and profile link are right-aligned
        // to its left.
        avatar.Location = new Point(top.Width - avatar.Width - 3, 4);
        who.Location = new Point(avatar.Left - who.Width - 8, 4);
        profileLink.Location = new Point(avatar.Left - profileLink.Width - 8, 25);
        profileLink.LinkClicked += (_, _) => OpenSite("profile");
        top.Controls.AddRange(new Control[] { avatar, who, profileLink });
        col.Controls.Add(top);
        var stLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        stLine.Controls.AddRange(new Control[] { dot, status });
        col.Controls.Add(stLine);
        var spaceLine = new TableLayoutPanel { Width = 606, Height = 26, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        spaceLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        spaceLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        spaceLine.Controls.Add(space, 0, 0);
        spaceLine.Controls.Add(buy, 1, 0);
        buy.LinkClicked += (_, _) => OpenSite("plan");
        // holdPanel is placed first in the column, so the delete warning appears above the space
        // line whenever it is shown.
        col.Controls.AddRange(new Control[] { holdPanel, spaceLine, spaceBar, current, bar });
        archive.Click += (_, _) => ConfirmDeletes(inCloud: false);
        keep.Click += (_, _) => ConfirmDeletes(inCloud: true);
        holdPanel.Controls.AddRange(new Control[] { holdText, archive, keep });

        var filesHead = new TableLayoutPanel
            { Width = 606, Height = 48, ColumnCount = 3, RowCount = 2, Margin = new Padding(0, 9, 0, 0) };
        filesHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filesHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        filesHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filesHead.Controls.Add(new Label
        {
            Text = "Последние файлы", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Anchor = AnchorStyles.Left,
        }, 0, 0);
        var hint = new Label
        {
            Text = "Правая кнопка — «Поделиться»; с Ctrl — несколько файлов альбомом.",
            AutoSize = true, ForeColor = SystemColors.GrayText, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 2, 3, 0),
        };
        filesHead.Controls.Add(hint, 0, 1);
        filesHead.SetColumnSpan(hint, 3);
        var allLinks = new LinkLabel { Text = "Мои ссылки", AutoSize = true, Anchor = AnchorStyles.Right };
        allLinks.LinkClicked += (_, _) => OpenSite("links");
        filesHead.Controls.Add(allLinks, 2, 0);
        col.Controls.Add(filesHead);
        recent.Columns.Add("Время", 60);
        recent.Columns.Add("Что сделано", 250);
        recent.Columns.Add("Файл", 250);
        // Right-click sharing works on the rows selected in this list.
        recent.ContextMenuStrip = ShareMenu();
        col.Controls.Add(recent);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        // Button adds the control to the panel and wires the click; the returned button is then
        // restyled as the primary action.
        var openDisk = Button(buttons, "Открыть диск", OpenDisk);
        openDisk.BackColor = Blue;
        openDisk.ForeColor = Color.White;
        openDisk.FlatStyle = FlatStyle.Flat;
        openDisk.FlatAppearance.BorderSize = 0;
        Button(buttons, "Открыть сайт", () => OpenSite());
        Button(buttons, "Проверить сейчас", CheckNow);
        Button(buttons, "Что нового", ShowNotes);
        buttons.Controls.Add(pause);
        col.Controls.Add(buttons);
        var wifiTop = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
        wifiTop.Controls.Add(new PictureBox { Image = TransferForm.Picture(48), SizeMode = PictureBoxSizeMode.Zoom, Width = 26, Height = 26, Margin = new Padding(3, 2, 3, 3) });
        wifiTop.Controls.Add(new Label
            { Text = "Передача по Wi-Fi", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(3, 6, 3, 3) });
        wifiTop.Controls.Add(wifiLine);
        var wifiOpen = new Button { Text = "Открыть", AutoSize = true };
        wifiOpen.Click += (_, _) => ShowWifi();
        wifiLine.Text = "выключена";
        wifiTop.Controls.Add(wifiOpen);
        // Narrowed after being added so the Wi-Fi row fits the 606-pixel column beside the Open
        // button.
        wifiLine.Width = 330;
        col.Controls.Add(wifiTop);
        var settingsBox = new GroupBox { Text = "Настройки", Width = 600, Height = 188, Margin = new Padding(3, 12, 3, 3) };
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(4),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        grid.Controls.Add(new Label { Text = "Буква диска", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        grid.Controls.Add(letterBox, 1, 0);
        grid.Controls.Add(new Label { Text = "Папка диска", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        grid.Controls.Add(folderLabel, 1, 1);
        var changeFolder = new Button { Text = "Сменить…", AutoSize = true };
        changeFolder.Click += async (_, _) => await ChangeFolder();
        grid.Controls.Add(changeFolder, 2, 1);
        grid.Controls.Add(new Label { Text = "Папки для копии", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        grid.Controls.Add(copyLine, 1, 2);
        var pickCopy = new Button { Text = "Выбрать…", AutoSize = true };
        pickCopy.Click += (_, _) => ChooseCopy();
        grid.Controls.Add(pickCopy, 2, 2);
        grid.Controls.Add(startWithWindows, 0, 3);
        grid.SetColumnSpan(startWithWindows, 2);
        var signOut = new Button { Text = "Выйти из аккаунта", AutoSize = true };
        signOut.Click += async (_, _) => await SignOut();
        grid.Controls.Add(signOut, 2, 3);
        // Fills the copy-folders line now, before any copier exists; the counts then show as zero.
        CopyShown();
        settingsBox.Controls.Add(grid);
        col.Controls.Add(settingsBox);
        // Split('+') drops everything from the first '+' in the product version.
        col.Controls.Add(new Label
        {
            Text = "Ушедшее из папки остаётся в облаке в разделе «На ПК», удалённое в облаке остаётся на компьютере. " +
                   $"Версия {Application.ProductVersion.Split('+')[0]}",
            AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(3, 10, 3, 3),
        });
        form.Controls.Add(col);
        form.FormClosing += (_, e) =>
        {
            // Only a user close is turned into hiding; shutdown, logoff and Application.Exit close
            // the form normally.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            form.Hide();
        };
        startWithWindows.CheckedChanged += (_, _) =>
        {
            // Writing the autostart entry can be refused; the failure is only logged, and the
            // checkbox is left showing the attempted state.
            try { Autostart.On = startWithWindows.Checked; }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
            {
                Log.Info("Не удалось изменить автозапуск");
            }
        };
        pause.CheckedChanged += async (_, _) =>
        {
            // Keeps the tray menu check mark in step, whichever control started the change.
            pauseItem.Checked = pause.Checked;
            if (pause.Checked)
            {
                // Stop waits for both runners to finish before the paused status is shown, so no
                // pass can overwrite that status afterwards.
                await Stop();
                Say("Пауза. Файлы на диске доступны, синхронизация остановлена.", StatusText.Mood.Warning);
            }
            else await Begin();
        };
        letterBox.SelectedIndexChanged += async (_, _) => await ChangeLetter();
        return form;
    }

    private void Show()
    {
        window.Show();
        window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    /// <summary>Запуск обмена и, если нужно, вход.</summary>
    private async Task Begin(bool firstStart = false)
    {
        // Every start first tears down the previous watcher and runners, so two passes never run
        // on one folder at once.
        await Stop();
        if (!api.SignedIn)
        {
            using var login = new LoginForm(api);
            // ShowDialog blocks the UI here; on cancel the status asks for sign-in and nothing
            // else starts until Begin is called again.
            if (login.ShowDialog() != DialogResult.OK)
            {
                Say("Нужно войти. Откройте окно программы.", StatusText.Mood.Attention);
                return;
            }
            // On the very first sign-in, with no folder chosen yet and autostart off, this checks
            // the autostart box; its handler then writes the entry.
            if (firstStart && settings.SyncFolder is null && !Autostart.On)
                startWithWindows.Checked = true;
        }
        if (string.IsNullOrEmpty(settings.SyncFolder))
        {
            // FreshFolder picks the default path, or a numbered variant when that path already
            // holds files; it is saved at once so later starts reuse it.
            settings = settings with { SyncFolder = FreshFolder() };
            settings.Save(home);
        }
        Directory.CreateDirectory(settings.SyncFolder);
        folderLabel.Text = settings.SyncFolder;
        // Mounting comes before the network fetches, because UpdateSpace relabels the mounted
        // letter.
        Mount();
        // UpdateSpace, UpdateProfile and FillRecent run without being awaited; each catches its
        // own network errors and posts results back through BeginInvoke.
        _ = UpdateSpace();
        _ = UpdateProfile();
        _ = FillRecent();
        // A receiver bound to a different folder than the current settings name is shut down here,
        // so the next line starts a new one on the right folder.
        if (wifi is not null && wifi.Folder != settings.WifiFolder())
        {
            await wifi.DisposeAsync();
            wifi = null;
        }
        if (settings.WifiOn && wifi is null) _ = StartWifi();
        // While paused the drive stays mounted and Wi-Fi may run, but no sync engine or copier is
        // built.
        if (pause.Checked) return;

        // The daily allowance is in decimal megabytes: 500 MB becomes 500 * 1,000,000 =
        // 500,000,000 bytes.
        engine = new DiskSync(api, new Downloader(), new PartSender(),
            settings.SyncFolder, settings.DailyAllowanceMb * 1_000_000L,
            notHere: FolderCopy.Top(Environment.MachineName));
        // Raised on the worker thread; it just publishes the progress object for Refresh to draw.
        engine.Moved += p => moved = p;
        // Activities are appended on the UI thread, because Remember touches the list view.
        engine.Happened += a => window.BeginInvoke(() => Remember(a));
        runner = new Runner(engine.Pass);
        // Clearing last at pass start keeps UpdateSpace from redoing a cloud-full status that
        // belongs to an older pass.
        runner.Started += () => { moved = null; last = null; Say("Проверяю диск и облако…", StatusText.Mood.Working); };
        runner.Ended += r =>
        {
            moved = null; last = r;
            Say(Status(r), StatusText.MoodOf(r));
            // Hold touches controls, so it is marshalled; Say only sets fields and can run on this
            // thread.
            window.BeginInvoke(() => Hold(r));
            _ = UpdateSpace();                                 // новый файл занял место — и Корзина тоже
            // A pass that finds the session invalid brings the window up and restarts through
            // Begin, which shows the login dialog while the api reports no sign-in.
            if (r.State == PassState.NeedLogin)
                window.BeginInvoke(async () => { Show(); await Begin(); });
        };
        // The watcher is set up before the loop starts, so edits made during the first pass still
        // wake the runner.
        Watch(settings.SyncFolder);
        stop = new CancellationTokenSource();
        var token = stop.Token;
        // Captured into locals so the task keeps its own runner even after Stop or a later Begin
        // replaces the fields.
        var run = runner;
        // Runs the loop on the thread pool; Stop awaits this task and absorbs only
        // OperationCanceledException.
        running = Task.Run(() => run.Run(token));

        // The copy folders are read through a delegate on each pass, so changes in ChooseCopy
        // apply without a restart; the sync folder is passed separately from them.
        copier = new FolderCopy(api, new PartSender(), home, Environment.MachineName,
            () => settings.CopyFolders, new[] { settings.SyncFolder });
        copier.Moved += p => moved = p;
        copier.Happened += a => window.BeginInvoke(() => Remember(a));
        copyRunner = new Runner(copier.Pass);
        // The copy result is stored and shown on the UI thread; space is refreshed only when
        // something was actually sent.
        copyRunner.Ended += r =>
        {
            moved = null;
            window.BeginInvoke(() => { copyResult = r; CopyShown(); });
            if (r.Sent > 0)
                _ = UpdateSpace();                             // место в облаке и корзина
        };
        var copyRun = copyRunner;
        // Shares the sync loop's token, so a single Cancel in Stop or Quit ends both loops.
        copying = Task.Run(() => copyRun.Run(token));
    }

    /// <summary>Диалог «Папки для копии».</summary>
    private void ChooseCopy()
    {
        using var dialog = new CopyForm(settings.CopyFolders, settings.SyncFolder, Environment.MachineName);
        if (dialog.ShowDialog(window) != DialogResult.OK) return;
        // The new choice is saved, the previous result is dropped so no stale count shows, and the
        // copy loop is woken to act on it now.
        settings = settings with { CopyFolders = dialog.Chosen };
        settings.Save(home);
        Log.Info("Папки для копии: " + (dialog.Chosen.Length == 0
            ? "не выбраны"
            : string.Join(", ", dialog.Chosen.Select(f => f.CloudName))));
        copyResult = null;
        CopyShown();
        copyRunner?.WakeNow();
    }

    /// <summary>Строка настройки «Папки для копии»: выбранное и результат последнего обхода.</summary>
    private void CopyShown()
    {
        // No folders chosen means the fixed placeholder text and no counts at all.
        var names = settings.CopyFolders.Select(f => f.CloudName).ToArray();
        if (names.Length == 0)
        {
            copyLine.Text = "не выбраны";
            return;
        }
        // With no copier yet, both counts read as zero.
        var (copied, pending) = copier?.Count ?? (0, 0);
        // A state without its own text shows counts. With 10 copied, 3 pending and 2 waiting, the
        // line ends "скопировано 10, ждут 5"; with nothing pending or waiting it shows only the
        // copied count.
        var extra = copyResult?.State switch
        {
            null => "",
            PassState.Offline => " · нет связи",
            PassState.CloudFull => " · место в облаке закончилось",
            PassState.Failed => " · запись о копии не читается",
            _ when pending > 0 || copyResult!.Waiting > 0 => $" · скопировано {copied}, ждут {pending + copyResult!.Waiting}",
            _ => $" · скопировано: {copied}",
        };
        copyLine.Text = string.Join(", ", names) + extra;
    }

    private static string FreshFolder()
    {
        var folder = AppSettings.DefaultSyncFolder;
        // The default is kept when it is missing or empty. Otherwise the loop tries the default
        // followed by " 2", then " 3", and so on, until it finds a path that is missing or empty.
        for (var n = 1; Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any(); n++)
            folder = $"{AppSettings.DefaultSyncFolder} {n + 1}";
        return folder;
    }

    private void Mount()
    {
        try
        {
            // Asks for the saved letter, or 'U' when none is saved; the letter actually mounted
            // comes back and may differ.
            letter = VirtualDrive.Mount(settings.DriveLetter.FirstOrDefault('U'),
                settings.SyncFolder!, driveName, "\"" + Environment.ProcessPath + "\",0");
            // A different letter granted by the mount is written back to the settings, so the
            // combo box and later starts use it.
            if (letter.ToString() != settings.DriveLetter)
            {
                settings = settings with { DriveLetter = letter.ToString()! };
                settings.Save(home);
            }
        }
        catch (IOException e)
        {
            // An IOException leaves the drive unmounted; the folder still syncs, and OpenDisk
            // falls back to opening the folder itself.
            letter = null;
            Log.Info("Буква диска не назначена: " + e.GetType().Name);
        }
        // Runs after both success and failure, so the letter list always shows which letters are
        // free.
        FillLetters();
    }

    private void FillLetters()
    {
        // Clearing and selecting items fires SelectedIndexChanged; the flag makes ChangeLetter
        // ignore those events.
        letterLoading = true;
        letterBox.Items.Clear();
        for (var l = 'D'; l <= 'Z'; l++)
        {
            // A letter that already has a target is offered only when it is the one this app
            // mounted.
            var target = VirtualDrive.TargetOf(l);
            if (target != null && l != letter) continue; // чужая или чужой наш
            letterBox.Items.Add($"{l}:");
        }
        // Selects the current letter so the box shows the mounted drive; with nothing mounted, no
        // item is selected.
        if (letter is { } mine)
            letterBox.SelectedItem = $"{mine}:";
        letterLoading = false;
    }

    private async Task ChangeLetter()
    {
        // Skips events raised during FillLetters and events that select the letter already in use.
        if (letterLoading || letterBox.SelectedItem is not string chosen) return;
        if (letter is not null && chosen[0] == letter) return;
        // The old letter is unmounted before the new one is saved and mounted; Mount then rebuilds
        // the list.
        if (letter is { } old) VirtualDrive.Unmount(old, settings.SyncFolder!);
        settings = settings with { DriveLetter = chosen[..1] };
        settings.Save(home);
        Mount();
        await Task.CompletedTask;
    }

    private void Watch(string folder)
    {
        watcher?.Dispose();
        // Watches names, sizes and write times in the whole tree, so creating, editing, deleting
        // or renaming anything can trigger a pass.
        watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
        // One-shot debounce timer, created disarmed; it is armed only by Trip.
        var soon = new System.Threading.Timer(_ => runner?.WakeNow(), null, Timeout.Infinite, Timeout.Infinite);
        void Trip(object _, FileSystemEventArgs e)
        {
            // Changes inside the sync engine's service folder are ignored, so the engine's own
            // writes do not keep waking it.
            if (e.FullPath.Contains(DiskSync.ServiceFolder)) return; // служебный файл копии
            // Each event restarts a four-second countdown, so a burst of changes wakes the runner
            // once, four seconds after the last event.
            soon.Change(TimeSpan.FromSeconds(4), Timeout.InfiniteTimeSpan);
        }
        watcher.Created += Trip;
        watcher.Changed += Trip;
        watcher.Deleted += Trip;
        // Renamed has its own argument type, which derives from FileSystemEventArgs, so it is
        // forwarded through a lambda.
        watcher.Renamed += (o, e) => Trip(o, e);
        watcher.EnableRaisingEvents = true;
    }

    private async Task Stop()
    {
        // The watcher goes first so no debounce can wake a runner that is shutting down.
        watcher?.Dispose();
        watcher = null;
        stop?.Cancel();
        // Awaiting lets the current pass end; cancellation is expected, while any other failure
        // from the loop propagates to the caller.
        if (running is not null) try { await running; } catch (OperationCanceledException) { }
        if (copying is not null) try { await copying; } catch (OperationCanceledException) { }
        // Clearing the fields marks the app as stopped; CheckNow uses runner being null to decide
        // to call Begin.
        running = copying = null;
        stop = null;
        runner = copyRunner = null;
    }

    private void CheckNow()
    {
        // With no runner (signed out, after a failed start, or paused), a check means a full
        // Begin.
        if (runner is null)
        {
            _ = Begin();
            return;
        }
        runner.WakeNow();
        copyRunner?.WakeNow();
    }

    /// <summary>Плашка массового удаления: уже перенесено или только метка — разные слова.</summary>
    private void Hold(PassResult r)
    {
        var was = holdPanel.Visible;
        // Any pass that does not end in ConfirmDelete hides the panel again.
        holdPanel.Visible = r.State == PassState.ConfirmDelete;
        if (!holdPanel.Visible) return;
        // «Оставить в облаке» разумно только когда ушедшее с диска ещё не перенесено
        keep.Visible = r.HeldHere > 0;
        // With files missing locally (HeldHere above 0) the choice is between moving them to the
        // "on PC" section or keeping them in the cloud; otherwise it is about cloud deletions,
        // which go to the Windows Recycle Bin.
        archive.Text = r.HeldHere > 0 ? "Перенести в «На ПК»" : "Да, в Корзину Windows";
        holdText.Text = r.HeldHere > 0
            ? $"С диска пропало {r.HeldHere} файлов, копии остаются в облаке. " +
              "Оставить их в разделе «В облаке» или перенести в «На ПК»? " +
              "Если удалили по ошибке, верните файлы на диск."
            : $"Из облака пропало сразу {r.Held} файлов. Убрать их и с диска в Корзину Windows? " +
              "Если удалили по ошибке, верните их на сайте из Корзины.";
        // The window is raised only when the panel newly appears, so repeated passes held on the
        // same question do not keep popping it up.
        if (!was) Show();
    }

    /// <summary>Удалённые в облаке, но оставшиеся на ПК: список и разовая загрузка обратно.</summary>
    private void ShowGone()
    {
        if (engine is null) return;
        // Asks the last engine built, even while stopped or paused; before the first engine exists
        // the item does nothing.
        var gone = engine.GoneInCloud();
        if (gone.Count == 0)
        {
            MessageBox.Show("Файлов, удалённых в облаке и оставшихся на компьютере, нет.", DriveLabel);
            return;
        }
        // Lists at most 15 paths; with 20 files the message shows 15 and adds a line for the
        // remaining 5.
        var sample = string.Join("\n", gone.Take(15).Select(g => g.Path));
        if (gone.Count > 15) sample += $"\n… и ещё {gone.Count - 15}";
        var ask = MessageBox.Show(
            $"Эти файлы удалены в облаке и остались на компьютере: {gone.Count}.\n\n{sample}\n\n" +
            "Загрузить их снова в облако? «Нет» оставит всё как есть.",
            DriveLabel, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ask != DialogResult.Yes) return;
        // Marks the nodes and wakes the runner so the upload happens in the next pass instead of
        // on the UI thread.
        engine.UploadAgain(gone.Select(g => g.Node));
        runner?.WakeNow();
    }

    private void ConfirmDeletes(bool inCloud)
    {
        if (engine is null) return;
        // Sets a one-time answer on the engine: keep in cloud, or go ahead with the deletes.
        // Waking the runner starts the pass that acts on it.
        if (inCloud) engine.KeepInCloud = true;
        else engine.ConfirmDeletes = true;
        // Hidden right away; if the next pass still ends held, Hold shows the panel again.
        holdPanel.Visible = false;
        runner?.WakeNow();
    }

    private string Status(PassResult r)
    {
        return StatusText.Of(r, StatusText.DriveOf(settings.SyncFolder), spaceUsed, spaceLimit);
    }

    private async Task UpdateSpace()
    {
        try
        {
            // The default token means no cancellation; the await finishes on the UI context, but
            // updates still go through BeginInvoke.
            var (used, limit, plan, until) = await api.Space(default);
            // Network failures (API, HTTP, timeout) fall to the catch below and leave the old
            // figures in place.
            window.BeginInvoke(() =>
            {
                spaceUsed = used;
                spaceLimit = limit;
                // Тариф мог кончиться между обменами — до следующего файла; плашка не должна врать
                if (last?.State == PassState.CloudFull)
                    Say(Status(last), StatusText.MoodOf(last));
                // Builds the text "used of limit" when there is a quota, and an unlimited phrase
                // otherwise, then adds the plan text.
                space.Text = $"В облаке занято {Size(used)}" + (limit is { } cap ? $" из {Size(cap)}" : ", без ограничения")
                           + StatusText.Plan(plan, until, limit);
                // The buy link and bar only make sense with a quota, so both hide when limit is
                // null.
                buy.Visible = limit is not null;
                spaceBar.Visible = limit is not null;
                // A zero quota skips the update so it never divides by zero. For example, 3 GB
                // used of 10 GB gives 300 of 1000; overuse is capped at 1000.
                if (limit is { } barCap && barCap > 0) spaceBar.Value = (int)Math.Min(1000, used * 1000 / barCap);
                driveName = StatusText.DriveLabel(used, limit);
                // The volume label carries the space figures, so it is renamed on each update
                // while a letter is mounted.
                if (letter is { } l) VirtualDrive.Relabel(l, driveName);
            });
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    private static string Size(long b) => StatusText.Size(b);

    /// <summary>Окно передачи по локальной сети.</summary>
    private void ShowWifi()
    {
        // One transfer window at a time; after it closes, the next request builds a new one.
        if (wifiWindow is null || wifiWindow.IsDisposed)
        {
            // Passed as delegates so the form always reads the current receiver, folder and on/off
            // setting, not a snapshot.
            wifiWindow = new TransferForm(() => wifi, () => settings.WifiFolder(), () => settings.WifiOn,
                TurnWifi, received);
            wifiWindow.FormClosed += (_, _) => wifiWindow = null;
        }
        wifiWindow.Show();
        wifiWindow.WindowState = FormWindowState.Normal;
        wifiWindow.Activate();
    }

    /// <summary>Включение и выключение Wi-Fi-приёма: окно и пункт меню — один переключатель.</summary>
    private async Task TurnWifi(bool on)
    {
        // The setting is saved before the receiver starts or stops, so a restart keeps the user's
        // choice even if starting fails.
        settings = settings with { WifiOn = on };
        settings.Save(home);
        if (on && wifi is null)
            await StartWifi();
        else if (!on && wifi is { } w)
        {
            await w.DisposeAsync();
            wifi = null;
            Log.Info("Передача по Wi-Fi: приём выключен");
        }
        WifiChanged();
    }

    /// <summary>Включает приём: портал нужен при каждом запуске, чтобы получить разрешения устройств.</summary>
    private async Task StartWifi()
    {
        // Without a session or a receive folder nothing starts; the status line is still updated
        // to show it is off.
        if (!api.SignedIn || settings.WifiFolder() is not { } folder)
        {
            WifiChanged();
            return;
        }
        var transfer = new WifiTransfer(home, api, folder, Environment.MachineName);
        transfer.Changed += () => window.BeginInvoke(WifiChanged);
        // Each incoming request opens its own AskForm; the answer goes back through the receiver
        // for that batch's id.
        transfer.Asking += batch => window.BeginInvoke(() =>
        {
            var ask = new AskForm(batch, yes => transfer.Receiver?.Decide(batch.Id, yes));
            ask.Show();
        });
        transfer.Finished += batch => window.BeginInvoke(() =>
        {
            // Only files that were actually saved are listed, newest first; the list is then
            // trimmed to 200 entries.
            foreach (var f in batch.Files)
                if (f.SavedAs is { } path)
                    received.Insert(0, new Received(DateTime.Now, batch.From.Name, path));
            if (received.Count > 200) received.RemoveRange(200, received.Count - 200);
            var count = batch.Files.Count;
            // One file gets a message naming it; several get a message with the count and the
            // download folder.
            tray.ShowBalloonTip(5000, "Передача по Wi-Fi",
                count == 1 ? $"Получен файл с «{batch.From.Name}»: {Path.GetFileName(batch.Files[0].SavedAs)}"
                           : $"Получено файлов с «{batch.From.Name}»: {count}. Папка «С телефона» в Загрузках.",
                ToolTipIcon.Info);
            WifiChanged();
        });
        // Stored before Start, so the status line can show the in-between state and a failed start
        // still shows as failed, not off.
        wifi = transfer;
        try
        {
            // A port that cannot open raises IOException, which is only logged; the transfer's own
            // State then reports the failure.
            await transfer.Start(Receiver.UsualPort, wifiLocal);
            Log.Info($"Передача по Wi-Fi: приём включён, порт {transfer.Receiver?.Port}");
        }
        catch (IOException)
        {
            Log.Info("Передача по Wi-Fi: порт не открылся");
        }
        WifiChanged();
    }

    private void WifiChanged()
    {
        var w = wifi;
        // Any state other than the four listed reads as "turning on"; a null receiver reads as
        // off.
        wifiLine.Text = w is null ? "выключена"
            : w.State switch
            {
                WifiTransfer.Ready.Listening => received.Count > 0 ? $"готова к приёму · получено {received.Count}" : "готова к приёму",
                WifiTransfer.Ready.Offline => "ждёт связи с сервером IXVERIO",
                WifiTransfer.Ready.NoNetwork => "нет домашней сети",
                WifiTransfer.Ready.Failed => "не удалось начать приём",
                _ => "включается…",
            };
        // Keeps an open transfer window in step with the status line.
        wifiWindow?.Fill();
    }

    /// <summary>Личность и фото с сайта: то, что показывает облако.</summary>
    private async Task UpdateProfile()
    {
        try
        {
            var p = await api.Profile(default);
            // The photo is fetched only when the profile says one exists; otherwise Round draws
            // the initials.
            var photo = p.HasAvatar ? await api.Avatar(default) : null;
            window.BeginInvoke(() => ShowProfile(p, photo));
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    private void ShowProfile(Person? p, byte[]? photo)
    {
        who.Text = p?.Shown ?? "";
        profileLink.Visible = avatar.Visible = p is not null;
        // The old image is disposed only after the new one is assigned, so the PictureBox never
        // draws a disposed bitmap.
        var old = avatar.Image;
        avatar.Image = p is null ? null : Round(photo, p.Initials);
        old?.Dispose();
    }

    /// <summary>Круглая аватарка: фото обрезается в окружность, без фото — буква на цвете.</summary>
    private static Bitmap Round(byte[]? photo, string initials)
    {
        // Rendered at 96 px and scaled down by the 40 px Zoom picture box, so edges stay smooth.
        var bm = new Bitmap(96, 96);
        using var g = Graphics.FromImage(bm);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using var clip = new System.Drawing.Drawing2D.GraphicsPath();
        // Drawing to 95 keeps the ellipse's right and bottom edges inside the 96-pixel bitmap.
        clip.AddEllipse(0, 0, 95, 95);                                    // AntiAlias сгладит кромку
        Image? src = null;
        // Bytes that are not an image make Image.FromStream throw ArgumentException, and the
        // initials are used instead.
        try { if (photo is not null) src = Image.FromStream(new MemoryStream(photo)); }
        catch (ArgumentException) { }                                     // не картинка — берём букву
        if (src is not null)
            using (src)
            {
                // Crops the centre square. For a 300×200 photo, side is 200 and the source
                // rectangle starts at (50, 0).
                var side = Math.Min(src.Width, src.Height);               // из середины, не сплющивая
                g.SetClip(clip);
                g.DrawImage(src, new Rectangle(0, 0, 96, 96),
                    new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side), GraphicsUnit.Pixel);
            }
        else
        {
            using var fill = new SolidBrush(Blue);
            // Without a photo, the circle is filled with the accent colour and the initials are
            // drawn centred in white.
            g.FillPath(fill, clip);
            using var font = new Font("Segoe UI", 30, FontStyle.Bold, GraphicsUnit.Pixel);
            TextRenderer.DrawText(g, initials, font, new Rectangle(0, 0, 96, 96), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        return bm;
    }

    private void Remember(Activity a)
    {
        activities.Insert(0, a);
        // Only one item is added at a time, so removing index 50 keeps the list at 50.
        if (activities.Count > 50) activities.RemoveAt(50);
        ShowRecent();
    }

    /// <summary>Последние файлы из облака: список живёт, пока открыта программа, но начальный — с сайта.</summary>
    private async Task FillRecent()
    {
        try
        {
            var all = await api.AllFiles(default);
            // Takes the newest 50 files from the whole cloud listing to seed the list at startup.
            var newest = Activity.Newest(all, 50);
            window.BeginInvoke(() =>
            {
                // Only activities with a cloud node are collected, and server entries already
                // listed are skipped. The server ones go after the session's own entries, which
                // stay first.
                var shown = activities.Select(a => a.Node).OfType<Guid>().ToHashSet();
                activities.AddRange(newest.Where(a => !shown.Contains(a.Node!.Value)));
                if (activities.Count > 50) activities.RemoveRange(50, activities.Count - 50);
                ShowRecent();
            });
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    private void ShowRecent()
    {
        recent.BeginUpdate();
        recent.Items.Clear();
        foreach (var a in activities.Take(30))
        {
            // Shows just the hour and minute for today's entries, and day.month for older ones.
            var when = a.At.ToLocalTime();
            recent.Items.Add(new ListViewItem(
                new[] { when.Date == DateTime.Today ? when.ToString("HH:mm") : when.ToString("dd.MM"),
                        a.What, a.Path })
            { Tag = a });
        }
        recent.EndUpdate();
    }

    /// <summary>Меню «Поделиться» по правой кнопке: один файл ссылкой, с Ctrl — несколько альбомом.</summary>
    private ContextMenuStrip ShareMenu()
    {
        var menu = new ContextMenuStrip();
        var share = new ToolStripMenuItem("Поделиться ссылкой");
        (string Title, int? Days)[] options = { ("На 7 дней", 7), ("На 1 день", 1), ("На 30 дней", 30), ("Без срока", null) };
        foreach (var (text, days) in options)
        {
            var item = new ToolStripMenuItem(text);
            // The seven-day option is shown in bold among the four link lengths.
            if (days == 7) item.Font = new Font(item.Font, FontStyle.Bold);
            item.Click += async (_, _) =>
            {
                // Rows without a cloud node are dropped and the same node is counted once, so
                // duplicate rows never make a one-file album.
                var picked = recent.SelectedItems.Cast<ListViewItem>()
                    .Select(i => i.Tag).OfType<Activity>()
                    .Where(a => a.Node is not null)
                    .Select(a => (Node: a.Node!.Value, Name: Path.GetFileName(a.Path)))
                    .DistinctBy(a => a.Node).ToList();
                // One file gets a plain link. Several first ask for a title, and cancelling that
                // dialog (null) creates nothing.
                if (picked.Count == 1)
                    await Share(picked[0].Node, picked[0].Name, days);
                else if (picked.Count > 1 && AskTitle(picked.Count) is { } title)
                    await ShareAlbum(picked, title, days);
            };
            share.DropDownItems.Add(item);
        }
        menu.Items.Add(share);
        menu.Opening += (_, e) =>
        {
            // Computed again each time the menu opens, so the label matches the current selection.
            var total = recent.SelectedItems.Count;
            var shareable = recent.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag).OfType<Activity>()
                .Where(a => a.Node is not null)
                .Select(a => (Node: a.Node!.Value, Name: Path.GetFileName(a.Path)))
                .DistinctBy(a => a.Node).ToList();
            share.Enabled = shareable.Count > 0;
            // With 5 rows selected and 3 in the cloud, the label offers an album of 3 and notes 2
            // not in the cloud.
            share.Text = shareable.Count switch
            {
                0 when total > 1 => "Поделиться ссылкой: этих файлов нет в облаке",
                0 => "Поделиться ссылкой: этого файла нет в облаке",
                1 => "Поделиться ссылкой",
                _ => $"Поделиться альбомом: файлов {shareable.Count}" + (shareable.Count < total ? $" (ещё {total - shareable.Count} нет в облаке)" : ""),
            };
            // With nothing selected the menu does not open at all.
            e.Cancel = total == 0;
        };
        return menu;
    }

    /// <summary>Название альбома: что показать получателю вместо номера; можно не писать.</summary>
    private string? AskTitle(int files)
    {
        using var dialog = new Form
        {
            Text = "Поделиться альбомом",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = window.Font, Padding = new Padding(12),
        };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label
        {
            Text = $"Файлов: {files}. Кто получит ссылку, увидит их альбомом и сможет скачать без аккаунта.",
            AutoSize = true, MaximumSize = new Size(360, 0),
        });
        panel.Controls.Add(new Label { Text = "Название альбома (можно не писать):", AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
        var field = new TextBox { Width = 360, MaxLength = 100, PlaceholderText = "Например: Отпуск на море" };
        panel.Controls.Add(field);
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        var ok = new Button { Text = "Создать ссылку", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        row.Controls.AddRange(new Control[] { ok, cancel });
        panel.Controls.Add(row);
        dialog.Controls.Add(panel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Returns the trimmed text, which may be empty; only Cancel or closing the dialog returns
        // null.
        return dialog.ShowDialog(window) == DialogResult.OK ? field.Text.Trim() : null;
    }

    /// <summary>Альбом из выбранных файлов: один ключ, одна ссылка.</summary>
    private async Task ShareAlbum(List<(Guid Node, string Name)> files, string title, int? days)
    {
        var icon = MessageBoxIcon.Information;
        string text;
        try
        {
            // Sends all node ids in one request, which gives a single link for the whole album.
            var (link, expires) = await api.ShareAlbum(files.Select(x => x.Node).ToList(), title, days, default);
            // The clipboard can be held by another process; Clipboard.SetText then throws
            // ExternalException after the link was already made.
            Clipboard.SetText(link.ToString());
            // The title is named only when one was given; the expiry is shown in local time, or as
            // unlimited when the server returns none.
            text = $"Ссылка на альбом {(title.Length > 0 ? $"«{title}» " : "")}из {files.Count} файлов скопирована. " +
                   $"Кто её получит, увидит эти файлы альбомом и сможет скачать без аккаунта.\n\n" +
                   $"{(expires is { } d ? $"Ссылка работает до {d.ToLocalTime():dd.MM.yyyy HH:mm}." : "Срок у ссылки не ограничен.")} " +
                   "Все ссылки — на сайте, в «Мои ссылки».";
            Log.Info($"Ссылка на альбом создана: файлов {files.Count}, срок: {(days is { } n ? $"{n} дн." : "без срока")}");
        }
        catch (ApiException e)
        {
            icon = MessageBoxIcon.Warning;
            // Known status and code pairs get specific texts; anything else shows the raw HTTP
            // status.
            text = e.Status switch
            {
                400 when e.Code == "too_many_files" => "В одном альбоме — не больше 500 файлов.",
                404 => "Каких-то из этих файлов уже нет в облаке. Нажмите «Проверить сейчас» и выберите заново.",
                401 => "Нужно войти заново.",
                409 when e.Code == "too_many_links" => "Ссылок уже слишком много. Лишние можно удалить на сайте, в «Мои ссылки».",
                _ => $"Сервер не дал ссылку ({e.Status}). Попробуйте позже.",
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ExternalException)
        {
            icon = MessageBoxIcon.Warning;
            // ExternalException here comes from the clipboard, so the message says the link exists
            // but could not be copied.
            text = e is ExternalException ? "Ссылка получена, но буфер обмена занят другой программой. Попробуйте ещё раз."
                                          : "Нет связи с сервером. Попробуйте позже.";
        }
        MessageBox.Show(window, text, "Поделиться альбомом", MessageBoxButtons.OK, icon);
    }

    /// <summary>Ссылка на файл из облака: на выбранный срок или бессрочно, адрес — в буфер обмена.</summary>
    private async Task Share(Guid node, string name, int? days)
    {
        MessageBoxIcon icon = MessageBoxIcon.Information;
        string text;
        try
        {
            // The days value is passed unchanged; null asks for a link with no expiry.
            var (link, expires) = await api.Share(node, days, default);
            Clipboard.SetText(link.ToString());
            text = $"Ссылка на «{name}» скопирована. Кто её получит, откроет этот файл без аккаунта.\n\n" +
                   $"{(expires is { } d ? $"Ссылка работает до {d.ToLocalTime():dd.MM.yyyy HH:mm}." : "Срок у ссылки не ограничен.")}" +
                   " Все ссылки — на сайте, в «Мои ссылки».";
            Log.Info($"Ссылка на файл создана, срок: {(days is { } n ? $"{n} дн." : "без срока")}");
        }
        catch (ApiException e)
        {
            icon = MessageBoxIcon.Warning;
            text = e.Status switch
            {
                404 => $"«{name}» уже нет в облаке, поделиться им нельзя.",
                401 => "Нужно войти заново.",
                409 when e.Code == "too_many_links" => "Ссылок уже слишком много. Лишние можно удалить на сайте, в «Мои ссылки».",
                _ => $"Сервер не дал ссылку ({e.Status}). Попробуйте позже.",
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ExternalException)
        {
            icon = MessageBoxIcon.Warning;
            text = e is ExternalException ? "Ссылка получена, но буфер обмена занят другой программой. Попробуйте ещё раз."
                                          : "Нет связи с сервером. Попробуйте позже.";
        }
        MessageBox.Show(window, text, "Поделиться ссылкой",
            MessageBoxButtons.OK, icon);
    }

    private async Task ChangeFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Папка, которую покажет диск IXVERIO Cloud. Файлы из неё уйдут в облако, файлы из облака придут в неё.",
            UseDescriptionForTitle = true, ShowNewFolderButton = true,
            InitialDirectory = settings.SyncFolder ?? "",
        };
        // Cancelling, or picking the current folder (case-insensitive), changes nothing.
        if (dialog.ShowDialog(window) != DialogResult.OK || dialog.SelectedPath
            .Equals(settings.SyncFolder, StringComparison.OrdinalIgnoreCase)) return;
        // Counting stops at 1001 files so a huge tree is not walked. 1001 shows as "больше 1000".
        // Subfolders that can't be read are passed over, as the sync's own walk passes them over.
        var existing = Directory.EnumerateFiles(dialog.SelectedPath, "*", new EnumerationOptions { RecurseSubdirectories = true }).Take(1001).Count();
        if (existing > 0)
        {
            var ask = MessageBox.Show(window,
                "В этой папке уже есть файлы" + (existing > 1000 ? ": больше 1000" : $": {existing}") +
                ". Они будут отправлены в облако. Продолжить?", DriveLabel,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask != DialogResult.Yes) return;
        }

        // Sync stops, and the old letter is unmounted using the old folder, before the new folder
        // replaces it in the settings.
        await Stop();
        if (letter is { } l) VirtualDrive.Unmount(l, settings.SyncFolder!);
        settings = settings with { SyncFolder = dialog.SelectedPath };
        settings.Save(home);
        // Begin mounts the drive on the new folder and starts fresh engines; the first pass will
        // upload whatever is already there.
        await Begin();
    }

    private async Task SignOut()
    {
        var ask = MessageBox.Show(window,
            "Выйти из аккаунта? Диск исчезнет, файлы останутся в папке на компьютере.", DriveLabel,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ask != DialogResult.Yes) return;
        // Sync stops before the session is dropped, so no pass runs without credentials.
        await Stop();
        if (letter is { } l && settings.SyncFolder is { } folder) VirtualDrive.Unmount(l, folder);
        letter = null;
        if (wifi is { } w)
        {
            // The paired phones are cleared and the receiver is stopped with forget before
            // disposal, so the next account starts without them.
            w.Phones.Clear();
            await w.Stop(forget: true);
            await w.DisposeAsync();
            wifi = null;
            WifiChanged();
        }
        // The server sign-out runs after local teardown; its exceptions are not caught here.
        await api.SignOut(default);
        ShowProfile(null, null);
        // The folder and copy choices are cleared but the drive letter is kept, so the next
        // sign-in gets a fresh folder on the same letter.
        settings = settings with { SyncFolder = null, CopyFolders = Array.Empty<CopyFolder>() };
        activities.Clear();
        ShowRecent();
        copyResult = null;
        CopyShown();
        settings.Save(home);
        // Begin then shows the login dialog, because the api is no longer signed in.
        await Begin();
    }

    private void OpenDisk()
    {
        // Opens the drive root when mounted, or the plain folder otherwise; when neither exists,
        // the main window opens.
        var path = letter is { } l ? $"{l}:\\" : settings.SyncFolder;
        if (path is not null && Directory.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        else
            Show();
    }

    private void ShowNotes() => new NotesForm(api.Server).Show();

    /// <summary>
    /// Resolves "app/" or "app/#section" against the server address and opens it in the default
    /// browser.
    /// </summary>
    private void OpenSite(string? place = null) => Process.Start(new ProcessStartInfo(
        new Uri(api.Server, place is null ? "app/" : $"app/#{place}").ToString()) { UseShellExecute = true });

    private void Say(string text, StatusText.Mood m)
    {
        // Only stores the values, so it can be called from worker threads; the next Refresh tick
        // shows them.
        statusNow = text;
        mood = m;
    }

    private void Refresh()
    {
        var shown = statusNow ?? "";
        // While a file is moving, the icon shows Working regardless of the stored mood.
        var icon = moved is null ? mood : StatusText.Mood.Working;
        // Text is copied only when it changed, which avoids relayout of the auto-sized label every
        // half second.
        if (status.Text != shown)
        {
            status.Text = shown;
            statusLine.Text = shown.Length > 70 ? shown[..70] + "…" : shown;
        }
        // The tooltip names the file in transit when there is one, and the status sentence
        // otherwise.
        var tip = moved is { File: { } m } p
            ? $"IXVERIO Cloud: {(p.Up ? "отправляю" : "скачиваю")} {m}"
            : "IXVERIO Cloud: " + shown;
        // Kept within 127 characters, the NotifyIcon text limit; longer text is cut to 126
        // characters plus an ellipsis.
        tray.Text = tip.Length > 127 ? tip[..126] + "…" : tip;
        if (tray.Icon != icons[icon])
            tray.Icon = icons[icon];
        dot.BackColor = icon switch
        {
            StatusText.Mood.Good => Color.FromArgb(22, 163, 74),
            StatusText.Mood.Working => Color.FromArgb(59, 130, 246),
            StatusText.Mood.Warning => Color.FromArgb(245, 158, 11),
            _ => Color.FromArgb(220, 38, 38),
        };
        // Reads the volatile field once, so the file name and byte counts below come from the same
        // progress object.
        var now = moved;
        if (now?.File is { } f)
        {
            current.Text = (now.Up ? "Отправляю" : "Скачиваю") + ": " + SafeNames.FileName(f);
            // An unknown size shows an empty bar. For example, 250 bytes of 1,000 gives 250 of
            // 1000.
            bar.Value = now.FileSize > 0 ? (int)Math.Min(1000, now.FileBytes * 1000 / now.FileSize) : 0;
        }
        else
        {
            // With nothing moving, the line shows which letter carries the drive, or that none is
            // mounted.
            current.Text = letter is { } l ? $"Диск {l}: {DriveLabel}" : "Диск не подключён";
            bar.Value = 0;
        }
    }

    private void Quit()
    {
        // Hidden first so the tray icon does not linger while the process waits and exits.
        tray.Visible = false;
        stop?.Cancel();
        // Only the sync task gets up to five seconds and Wi-Fi up to three. Environment.Exit then
        // ends everything else, including the copy task.
        // A task that ended cancelled is done, and the exit goes on, as Stop treats it.
        try { running?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException e) when (e.InnerException is OperationCanceledException) { }
        // Disposal of the Wi-Fi receiver is waited on for at most three seconds, then exit
        // proceeds either way.
        wifi?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        Log.Info($"Программа закрыта, процесс {Environment.ProcessId}");
        Environment.Exit(0);
    }

    /// <summary>
    /// Makes an auto-sized button with the given text and click action, adds it to the panel and
    /// returns it for extra styling.
    /// </summary>
    internal static Button Button(FlowLayoutPanel to, string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };
        button.Click += (_, _) => click();
        to.Controls.Add(button);
        return button;
    }
}
