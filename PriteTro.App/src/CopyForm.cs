/*
 * Shows a dialog where the user ticks local folders for a one-time copy to the cloud, separate
 * from sync. The list is filled first with the standard folders from Usual, then with any saved
 * folders not already shown. Folders saved before keep their cloud names and start ticked. Add
 * lets the user browse for more folders and gives each a cloud name that no other entry uses. When
 * the form is closed with OK, Refusal checks the ticked set before Chosen is filled, and a refusal
 * keeps the form open.
 */
namespace PriteTro.App;

/// <summary>Выбор папок с компьютера, которые копируются в облако одноразово — отдельно от синхронизации.</summary>
sealed class CopyForm : Form
{
    /// <summary>
    /// Each entry is an Item. The checked state decides what ends up in Chosen.
    /// </summary>
    readonly CheckedListBox list;
    /// <summary>
    /// Root of the synced cloud drive. When it is null, Refusal skips the check that a folder lies
    /// on that drive.
    /// </summary>
    readonly string? disk;

    /// <summary>Что отмечено галочкой: именно это войдёт в очередь копии. Заполняется, когда форму закрыли кнопкой «Готово».</summary>
    public CopyFolder[] Chosen { get; private set; } = Array.Empty<CopyFolder>();

    /// <summary>Стандартные папки — чтобы включить свою копию одним нажатием.</summary>
    public static IEnumerable<CopyFolder> Usual()
    {
        (Environment.SpecialFolder Which, string Name)[] known =
        {
            (Environment.SpecialFolder.MyDocuments, "Документы"),
            (Environment.SpecialFolder.DesktopDirectory, "Рабочий стол"),
            (Environment.SpecialFolder.MyPictures, "Изображения")
        };
        // Environment.GetFolderPath returns an empty string for a special folder that does not
        // exist on this machine. The Where below drops those, so fewer than three folders can come
        // back.
        IEnumerable<(string Path, string Name)> found =
            from k in known
            select (Environment.GetFolderPath(k.Which), k.Name);
        return found
            .Where(k => k.Path.Length > 0)
            .Select(k => new CopyFolder(k.Path, k.Name));
    }

    public CopyForm(CopyFolder[] now, string? disk, string computer)
    {
        this.disk = disk;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "Папки для копии";
        Icon = TrayApp.AppIcon;
        Font = new Font("Segoe UI", 9.5f);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 420);
        MinimumSize = new Size(480, 340);
        BackColor = Color.White;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;

        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 118,
            Padding = new Padding(12, 10, 12, 0),
            Text = "Новые и изменённые файлы из отмеченных папок копируются в облако, " +
                   $"в папку «{FolderCopy.Top(computer)}». " +
                   "Удалённое на компьютере в облаке остаётся. Файлы на компьютере программа не меняет. " +
                   "Эти копии не приходят на диск IXVERIO Cloud: они уже есть на этом компьютере."
        };

        list = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
        panel.Controls.Add(list);

        // With RightToLeft flow, the first button added sits furthest right. "Готово" is on the
        // right edge, then "Отмена", and "Добавить папку…" is pushed left by its 120-pixel right
        // margin.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6)
        };
        var ok = new Button { Text = "Готово", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        var add = new Button
        {
            Text = "Добавить папку…", AutoSize = true,
            Margin = new Padding(3, 3, 120, 3)
        };
        add.Click += (_, _) => Add();
        buttons.Controls.AddRange(new Control[] { ok, cancel, add });

        // WinForms docks controls from the end of the collection backwards. The top note and the
        // bottom buttons take their strips first, and the Fill panel listed first gets only the
        // space left between them.
        Controls.AddRange(new Control[] { panel, buttons, note });
        AcceptButton = ok;
        CancelButton = cancel;

        // Сначала стандартные. Отмеченное раньше показывается отмеченным.
        foreach (CopyFolder f in Usual())
        {
            // Reusing the saved entry keeps the cloud name chosen earlier, rather than the default
            // name from Usual.
            CopyFolder? was = now.FirstOrDefault(p => Same(p.Path, f.Path));
            list.Items.Add(new Item(was ?? f), was is not null);
        }

        // Затем свои папки, отмеченные раньше.
        foreach (CopyFolder f in now.Where(f => !list.Items.Cast<Item>().Any(i => Same(i.Folder.Path, f.Path))))
        {
            // These are saved folders that matched none of the standard ones, so they are always
            // shown ticked.
            list.Items.Add(new Item(f), true);
        }

        // Проверка уходит до закрытия формы, иначе отмеченное можно пропустить никак не показав.
        FormClosing += (_, e) =>
        {
            // Closing with "Отмена" or the window's close button skips validation, and Chosen
            // stays as it was (empty unless an earlier OK set it).
            if (DialogResult != DialogResult.OK)
                return;
            CopyFolder[] ticked = list.CheckedItems.Cast<Item>().Select(i => i.Folder).ToArray();
            string? no = Refusal(ticked);
            if (no is not null)
            {
                MessageBox.Show(this, no, "IXVERIO Cloud", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Cancelling the close keeps the dialog open with the user's ticks intact, so the
                // conflicting folder can be unticked.
                e.Cancel = true;
                return;
            }
            Chosen = ticked;
        };
    }

    static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a message for the first conflict found in tick order, or null when the set is
    /// acceptable. A folder inside the cloud drive is reported before a folder nested in another
    /// ticked folder.
    /// </summary>
    string? Refusal(CopyFolder[] ticked)
    {
        foreach (CopyFolder f in ticked)
        {
            if (disk is not null && FolderCopy.Inside(f.Path, disk))
                return $"Папка «{f.CloudName}» лежит на диске IXVERIO Cloud и уже синхронизируется. " +
                       "Её не нужно копировать отдельно.";
            // This looks for another ticked folder that FolderCopy.Inside says contains f. Such a
            // pair would copy the same files twice.
            CopyFolder? inner = ticked.FirstOrDefault(o => o != f && FolderCopy.Inside(f.Path, o.Path));
            if (inner is not null)
                return $"Папка «{f.CloudName}» уже внутри папки «{inner.CloudName}». " +
                       "Отметьте только одну из них.";
        }
        return null;
    }

    void Add()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Папка, которую копировать в облако",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        string path = dialog.SelectedPath;
        // Picking a folder that is already listed just ticks the existing entry, so no duplicate
        // path is added.
        for (int i = 0; i < list.Items.Count; i++)
        {
            if (Same(((Item)list.Items[i]).Folder.Path, path))
            {
                list.SetItemChecked(i, true);
                return;
            }
        }

        // A drive root such as "D:\" keeps its separator after trimming, and GetFileName then
        // returns an empty string. In that case the name falls back to "Диск D".
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        string basis = name is { Length: > 0 } ? name : $"Диск {path[0]}";
        // Имя в облаке не должно совпасть с именем уже добавленной папки.
        HashSet<string> taken = list.Items.Cast<Item>()
            .Select(i => i.Folder.CloudName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string cloud = basis;
        // The first free name wins. If "Photos" and "Photos (2)" are taken, n goes 2 then 3, and
        // the result is "Photos (3)".
        for (int n = 2; taken.Contains(cloud); n++)
            cloud = $"{basis} ({n})";

        list.Items.Add(new Item(new CopyFolder(path, cloud)), true);
    }

    /// <summary>Пункт списка: в облако уходит имя папки, на компьютере — настоящий путь.</summary>
    sealed record Item(CopyFolder Folder)
    {
        /// <summary>
        /// CheckedListBox shows each entry through ToString, so this line is what the user sees in
        /// the list.
        /// </summary>
        public override string ToString() => $"{Folder.CloudName}   —   {Folder.Path}";
    }
}
