/*
 * Lists timestamps and owners for one chosen file or for a folder's files, adding folder files to
 * a grid ten at a time with a yes/no prompt before each further batch. Each row's Tag holds the
 * full path, which the MFT reads, the MFT auto-fill and the elevated relaunch all read back.
 * Reading MFT records needs administrator rights: without them the app relaunches itself elevated
 * with "--mft" and the current folder or file, and the Shown handler parses that to reload the
 * target and read the records. After one error-free MFT read, each later batch gets its MFT values
 * filled in automatically while the process is elevated. _allFiles and _loadedCount are the paging
 * state shared by LoadFolder, LoadFile and LoadNextBatch.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace DalleTro;

public sealed class MainForm : Form
{
    private readonly Button _btnFolder;
    private readonly Button _btnFile;
    private readonly Button _btnMft;
    private readonly Button _btnDonate;
    private readonly Label _lblPath;
    private readonly Label _lblStatus;
    private readonly DataGridView _grid;
    private readonly Panel _questionPanel;
    private readonly Label _lblQuestion;
    private readonly Button _btnYes;
    private readonly Button _btnNo;
    private readonly ContextMenuStrip _gridMenu;
    private readonly FolderBrowserDialog _folderDialog;
    private readonly OpenFileDialog _fileDialog;
    /// <summary>
    /// Folder files sorted by name; empty in single-file mode, which makes LoadNextBatch find
    /// nothing left to add.
    /// </summary>
    private string[] _allFiles;
    /// <summary>
    /// How many of _allFiles already have rows; it only grows until the next folder or file load
    /// resets it to zero.
    /// </summary>
    private int _loadedCount;
    /// <summary>
    /// Null in single-file mode; RestartAsAdministrator prefers this folder as the relaunch target.
    /// </summary>
    private string _currentFolder;
    /// <summary>
    /// Set once any MFT read comes back without an error and never reset, so it also applies to
    /// folders loaded later.
    /// </summary>
    private bool _mftAvailable;

    /// <summary>
    /// The prompt label text spells out the same number, so both must be changed together.
    /// </summary>
    private const int BatchSize = 10;
    /// <summary>
    /// Used only for MFT dates written into cells: day first, with a 24-hour clock.
    /// </summary>
    private const string DateFormat = "dd.MM.yyyy HH:mm:ss";
    private const string DonateUrl = "https://vendor.example/page/donat";

    public MainForm()
    {
        _folderDialog = new FolderBrowserDialog { Description = "Выберите папку" };
        _fileDialog = new OpenFileDialog { Filter = "Все файлы (*.*)|*.*" };
        _allFiles = Array.Empty<string>();

        Text = "FENVIVEX Chaow";
        ClientSize = new Size(1010, 608);
        MinimumSize = new Size(760, 460);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The 60-pixel top padding keeps the docked grid host below the absolutely positioned row
        // of buttons.
        Padding = new Padding(0, 60, 0, 0);

        _btnFolder = new Button { Text = "Выбрать папку…", Size = new Size(150, 30), Location = new Point(15, 15) };
        _btnFile = new Button { Text = "Выбрать файл…", Size = new Size(150, 30), Location = new Point(180, 15) };
        _btnMft = new Button { Text = "MFT", Size = new Size(90, 30), Location = new Point(345, 15) };
        _btnDonate = new Button
        {
            Text = "Благодарность",
            Size = new Size(120, 30),
            Location = new Point(445, 15),
            BackColor = Color.FromArgb(99, 32, 255),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };

        // Width is 1010 - 595 = 415, so the label runs from x 580 to 995 and leaves a 15-pixel
        // right margin; _lblStatus takes the same spot, covering the path while it is shown.
        _lblPath = new Label
        {
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(580, 18),
            Size = new Size(ClientSize.Width - 595, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _lblStatus = new Label
        {
            AutoEllipsis = true,
            ForeColor = Color.Firebrick,
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(580, 18),
            Size = new Size(ClientSize.Width - 595, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Visible = false
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false
        };
        // Rows are added positionally in this column order, while other methods look cells up by
        // these names; the sixth column stays empty until an MFT read fills it.
        _grid.Columns.Add("Name", "Файл");
        _grid.Columns.Add("Created", "Создан");
        _grid.Columns.Add("CreatedBy", "Кем создан");
        _grid.Columns.Add("Modified", "Изменен");
        _grid.Columns.Add("ModifiedBy", "Кем изменен");
        _grid.Columns.Add("Mft", "MFT-запись");
        _grid.Columns[0].FillWeight = 3f;
        _grid.Columns[5].FillWeight = 0.8f;
        _grid.Columns[5].MinimumWidth = 70;
        foreach (DataGridViewColumn column in _grid.Columns)
            column.MinimumWidth = 100;
        _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;

        var copyCellItem = new ToolStripMenuItem("Копировать ячейку");
        copyCellItem.Click += (_, _) => CopyCell();
        var copyRowItem = new ToolStripMenuItem("Копировать строку");
        copyRowItem.Click += (_, _) => CopyRow();
        _gridMenu = new ContextMenuStrip();
        _gridMenu.Items.Add(copyCellItem);
        _gridMenu.Items.Add(copyRowItem);
        // MouseUp is used so the row under the cursor can be selected before the menu opens.
        _grid.MouseUp += ShowGridMenu;

        _questionPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Padding = new Padding(10, 8, 10, 6),
            Visible = false,
            BackColor = Color.FromArgb(245, 245, 245)
        };
        _lblQuestion = new Label
        {
            Text = "Загрузить следующие 10 файлов?",
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Location = new Point(10, 14)
        };
        _btnYes = new Button { Text = "Да", Size = new Size(80, 30), Location = new Point(280, 9) };
        _btnNo = new Button { Text = "Нет", Size = new Size(80, 30), Location = new Point(366, 9) };
        _questionPanel.Controls.AddRange(new Control[] { _lblQuestion, _btnYes, _btnNo });

        var gridHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(15),
            BackColor = SystemColors.Control
        };
        gridHost.Controls.Add(_grid);

        Controls.Add(_btnFolder);
        Controls.Add(_btnFile);
        Controls.Add(_btnMft);
        Controls.Add(_btnDonate);
        Controls.Add(_lblPath);
        Controls.Add(_lblStatus);
        Controls.Add(gridHost);
        Controls.Add(_questionPanel);

        _btnFolder.Click += (_, _) => ChooseFolder();
        _btnFile.Click += (_, _) => ChooseFile();
        _btnMft.Click += (_, _) => ReadMft();
        _btnDonate.Click += (_, _) => Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true });
        // "No" only hides the panel and leaves _loadedCount as it is, so the remaining files are
        // not offered again until a folder is loaded.
        _btnYes.Click += (_, _) => LoadNextBatch();
        _btnNo.Click += (_, _) => _questionPanel.Visible = false;
        // Command-line handling waits for Shown, so loading and MFT reading start once the form is
        // on screen.
        Shown += MainForm_Shown;
    }

    private void ChooseFolder()
    {
        // Directory.Exists returns false for null, so the first call, and any call after a
        // single-file load, starts in Documents.
        _folderDialog.SelectedPath = Directory.Exists(_currentFolder)
            ? _currentFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (_folderDialog.ShowDialog(this) != DialogResult.OK)
            return;
        LoadFolder(_folderDialog.SelectedPath);
    }

    private void LoadFolder(string folder)
    {
        // These are set before listing, so when listing fails the path label names the new folder
        // while the grid keeps the earlier rows.
        _currentFolder = folder;
        _lblPath.Text = folder;
        _lblStatus.Visible = false;
        _questionPanel.Visible = false;
        try
        {
            // Only top-level files are listed, sorted by file name with the current culture and
            // case ignored, so "a.txt" and "A.txt" compare equal.
            _allFiles = Directory.GetFiles(folder)
                .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Не удалось прочитать папку: " + ex.Message;
            _lblStatus.Visible = true;
            return;
        }

        // Paging is reset only after a successful listing, and the first batch is then added
        // straight away.
        _loadedCount = 0;
        _grid.Rows.Clear();
        LoadNextBatch();
    }

    private void ChooseFile()
    {
        if (_fileDialog.ShowDialog(this) != DialogResult.OK)
            return;
        LoadFile(_fileDialog.FileName);
    }

    private void LoadFile(string file)
    {
        _currentFolder = null;
        _allFiles = Array.Empty<string>();
        _loadedCount = 0;
        _questionPanel.Visible = false;
        _lblStatus.Visible = false;
        _lblPath.Text = file;
        _grid.Rows.Clear();
        // The returned record supplies five of the six columns; the MFT cell stays null.
        var props = FileProperties.Collect(file);
        int rowIndex = _grid.Rows.Add(props.FileName, props.Created, props.CreatedBy, props.Modified, props.ModifiedBy);
        // The path in Tag is what ReadMft and AutoFillMftFrom later use to find the file.
        _grid.Rows[rowIndex].Tag = file;
    }

    private void MainForm_Shown(object sender, EventArgs e)
    {
        string[] args = Environment.GetCommandLineArgs();
        // The loop starts at 1 because args[0] is the executable, and only the first "--mft" is
        // handled. The argument after it is tried as a folder first, then as a file. ReadMft runs
        // even when there is no target and returns at once if the grid is empty.
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] != "--mft")
                continue;

            if (i + 1 < args.Length)
            {
                string target = args[i + 1];
                if (Directory.Exists(target))
                    LoadFolder(target);
                else if (File.Exists(target))
                    LoadFile(target);
            }
            ReadMft();
            return;
        }
    }

    private void ReadMft()
    {
        _lblStatus.Visible = false;
        // Returning before the rights check means an empty grid never triggers an elevated
        // relaunch.
        if (_grid.Rows.Count == 0)
            return;
        if (!IsAdministrator())
        {
            RestartAsAdministrator();
            return;
        }

        // Only the first failure of a pass reaches the status label; later failures just mark
        // their rows.
        bool errorShown = false;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not string path)
                continue;
            try
            {
                var record = MftReader.Read(path);
                ApplyMftRecord(row, record);
                // A record that carries an error is still applied to its row before the error is
                // reported.
                if (string.IsNullOrEmpty(record.Error))
                {
                    _mftAvailable = true;
                }
                else if (!errorShown)
                {
                    _lblStatus.Text = "MFT: " + record.Error;
                    _lblStatus.Visible = true;
                    errorShown = true;
                }
            }
            catch (MftAccessException ex)
            {
                row.Cells["Mft"].Value = "—";
                if (!errorShown)
                {
                    _lblStatus.Text = "MFT: " + ex.Message;
                    _lblStatus.Visible = true;
                    errorShown = true;
                }
            }
            catch (Exception ex)
            {
                row.Cells["Mft"].Value = "—";
                if (!errorShown)
                {
                    _lblStatus.Text = "MFT: " + ex.Message;
                    _lblStatus.Visible = true;
                    errorShown = true;
                }
            }
        }
        // Called once after the whole pass rather than after each row.
        MftReader.Close();
    }

    /// <summary>
    /// Overwrites only what the record supplies: a null or MinValue date, or an empty owner, leaves
    /// the earlier value in place. The owner SID goes into the "created by" column, and the record
    /// number is always written.
    /// </summary>
    private static void ApplyMftRecord(DataGridViewRow row, MftRecord record)
    {
        if (record.Created.HasValue && record.Created.Value != DateTime.MinValue)
            row.Cells["Created"].Value = record.Created.Value.ToString(DateFormat);
        if (record.Modified.HasValue && record.Modified.Value != DateTime.MinValue)
            row.Cells["Modified"].Value = record.Modified.Value.ToString(DateFormat);
        if (!string.IsNullOrEmpty(record.OwnerSid))
            row.Cells["CreatedBy"].Value = record.OwnerSid;
        row.Cells["Mft"].Value = record.RecordNumber.ToString();
    }

    /// <summary>
    /// Fills only rows at or after startIndex whose MFT cell is still null, so rows already read
    /// are skipped. Any failure is reduced to a dash in that row and never reaches the status
    /// label.
    /// </summary>
    private void AutoFillMftFrom(int startIndex)
    {
        for (int i = startIndex; i < _grid.Rows.Count; i++)
        {
            var row = _grid.Rows[i];
            if (row.Tag is string path && row.Cells["Mft"].Value == null)
            {
                try
                {
                    var record = MftReader.Read(path);
                    ApplyMftRecord(row, record);
                }
                catch
                {
                    row.Cells["Mft"].Value = "—";
                }
            }
        }
        MftReader.Close();
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void RestartAsAdministrator()
    {
        // A relaunch target is chosen in order: the current folder if it still exists, else the
        // first row's file if it still exists, else no target, which sends a bare "--mft".
        string target = null;
        if (!string.IsNullOrEmpty(_currentFolder) && Directory.Exists(_currentFolder))
        {
            target = _currentFolder;
        }
        else if (_grid.Rows.Count > 0)
        {
            if (_grid.Rows[0].Tag is string path && File.Exists(path))
                target = path;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                UseShellExecute = true,
                Verb = "runas"
            };
            // Quoted so a path with spaces stays one argument; trailing backslashes are doubled so
            // they do not escape the closing quote (a drive root such as C:\).
            psi.Arguments = target == null
                ? "--mft"
                : "--mft \"" + System.Text.RegularExpressions.Regex.Replace(target, @"(\\+)$", "$1$1") + "\"";
            // This instance exits only when a process was started; if the elevation prompt is
            // declined, Process.Start throws and the catch shows the status message instead.
            if (Process.Start(psi) != null)
                Application.Exit();
        }
        catch
        {
            _lblStatus.Text = "MFT: требуются права администратора";
            _lblStatus.Visible = true;
        }
    }

    private void ShowGridMenu(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;

        var hit = _grid.HitTest(e.X, e.Y);
        // A right-click outside any cell still opens the menu but leaves the selection as it was,
        // so the copy items act on the previous current cell.
        if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
        {
            _grid.ClearSelection();
            _grid.Rows[hit.RowIndex].Selected = true;
            _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
        }
        _gridMenu.Show(_grid, e.Location);
    }

    private void CopyCell()
    {
        string text = _grid.CurrentCell?.Value?.ToString();
        // Empty or null cells copy nothing, because Clipboard.SetText throws on an empty string.
        if (!string.IsNullOrEmpty(text))
            Clipboard.SetText(text);
    }

    private void CopyRow()
    {
        if (_grid.CurrentCell == null)
            return;
        var row = _grid.Rows[_grid.CurrentCell.RowIndex];
        // Joins all six cells with tabs, writing null as an empty field, so the row pastes into
        // separate spreadsheet columns.
        Clipboard.SetText(string.Join("\t",
            row.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? "")));
    }

    private void LoadNextBatch()
    {
        int remaining = _allFiles.Length - _loadedCount;
        if (remaining <= 0)
        {
            _questionPanel.Visible = false;
            return;
        }

        // With 23 files the batches are 10, 10 and then 3, after which the prompt stays hidden.
        int count = Math.Min(BatchSize, remaining);
        // The row count is captured before the adds, so the auto-fill starts at the first new row.
        int firstNewRow = _grid.Rows.Count;
        foreach (string path in _allFiles.Skip(_loadedCount).Take(count))
        {
            var props = FileProperties.Collect(path);
            int rowIndex = _grid.Rows.Add(props.FileName, props.Created, props.CreatedBy, props.Modified, props.ModifiedBy);
            _grid.Rows[rowIndex].Tag = path;
        }
        _loadedCount += count;

        // Rights are checked again here, so the earlier MFT success alone does not start a read.
        if (_mftAvailable && IsAdministrator())
            AutoFillMftFrom(firstNewRow);

        _questionPanel.Visible = _loadedCount < _allFiles.Length;
    }
}
