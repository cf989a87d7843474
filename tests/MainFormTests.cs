/*
 * Drives a real, shown MainForm through Window's reflection helpers on files in a fresh temporary
 * folder, which is deleted with its contents when each test is disposed. The tests create plain
 * text files or minimal Office packages and call LoadFolder or LoadFile. They then press buttons
 * or menu items and compare grid columns, row tags, the status label, the question panel and the
 * clipboard with expected values.
 */
using System.IO.Compression;
using Xunit;

namespace Security.Tests;

public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own random folder.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly Window _window = new();

    /// <summary>
    /// The form is shown so that Visible reflects each control's own state; children of a hidden
    /// form report false.
    /// </summary>
    public MainFormTests() => _window.Form.Show();

    public void Dispose()
    {
        _window.Dispose();
        Directory.Delete(_folder, true);
    }

    private string[] MakeFiles(int count) =>
        Enumerable.Range(1, count).Select(i =>
        {
            // Two digits keep name order equal to number order, so file02 sorts before file10.
            string path = Path.Combine(_folder, $"file{i:D2}.txt");
            File.WriteAllText(path, "x");
            return path;
        }).ToArray();

    [Fact]
    public void ChoosingAFolderListsItsFirstTenFilesByName()
    {
        string first = MakeFiles(12)[0];
        File.SetLastWriteTime(first, new DateTime(2020, 5, 6, 7, 8, 9));

        _window.Call("LoadFolder", _folder);

        // Of 12 files, only the first 10 by name are listed, and the question panel offers more.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"file{i:D2}.txt"), _window.Column("Name"));
        Assert.Equal("06.05.2020 07:08:09", _window.Column("Modified")[0]);
        Assert.Equal(File.GetCreationTime(first).ToString("dd.MM.yyyy HH:mm:ss"), _window.Column("Created")[0]);
        Assert.True(_window.Question.Visible);
    }

    [Fact]
    public void YesLoadsTheNextBatchUntilAllAreListedAndNoHidesThePanel()
    {
        MakeFiles(23);
        _window.Call("LoadFolder", _folder);

        _window.Click("_btnYes");
        // 23 files arrive in batches of 10: 20 rows after one Yes, 23 after the next, and the
        // panel hides once nothing is left.
        Assert.Equal(20, _window.Grid.Rows.Count);
        Assert.True(_window.Question.Visible);
        _window.Click("_btnYes");
        Assert.Equal(23, _window.Grid.Rows.Count);
        Assert.Equal("file23.txt", _window.Column("Name")[22]);
        Assert.False(_window.Question.Visible);

        _window.Call("LoadFolder", _folder);
        // After a fresh load, No hides the panel and keeps the first 10 rows.
        _window.Click("_btnNo");
        Assert.False(_window.Question.Visible);
        Assert.Equal(10, _window.Grid.Rows.Count);
    }

    [Fact]
    public void AnUnreadableFolderShowsTheErrorAndLeavesTheGrid()
    {
        MakeFiles(3);
        _window.Call("LoadFolder", _folder);

        _window.Call("LoadFolder", Path.Combine(_folder, "missing"));

        Assert.StartsWith("Не удалось прочитать папку: ", _window.Status.Text);
        Assert.True(_window.Status.Visible);
        // The earlier listing of 3 rows survives the failed load.
        Assert.Equal(3, _window.Grid.Rows.Count);
    }

    [Fact]
    public void ChoosingAFileListsThatFileAlone()
    {
        string[] files = MakeFiles(3);
        _window.Call("LoadFolder", _folder);

        _window.Call("LoadFile", files[1]);

        Assert.Equal(new[] { "file02.txt" }, _window.Column("Name"));
        // The row's Tag carries the full path.
        Assert.Equal(files[1], _window.Grid.Rows[0].Tag);
        Assert.False(_window.Question.Visible);
    }

    /// <summary>
    /// Writes a zip holding only docProps/core.xml; a null creator or editor leaves out its
    /// element.
    /// </summary>
    private void MakeDocument(string name, string creator, string editor)
    {
        using var zip = ZipFile.Open(Path.Combine(_folder, name), ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("docProps/core.xml").Open());
        writer.Write("<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\""
            + " xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
            + (creator == null ? "" : $"<dc:creator>{creator}</dc:creator>")
            + (editor == null ? "" : $"<cp:lastModifiedBy>{editor}</cp:lastModifiedBy>")
            + "</cp:coreProperties>");
    }

    [Fact]
    public void OfficeAuthorsOverrideOtherValuesUnlessBlank()
    {
        // Owner and shell give nothing here ("—"), so the rows show what core.xml adds to that.
        MakeDocument("both.docx", "Анна", "Bob");
        // A creator made only of whitespace counts as blank.
        MakeDocument("blank.xlsx", "  ", "Bob");
        MakeDocument("creator.pptx", "Анна", null);

        _window.Call("LoadFolder", _folder);

        var rows = _window.Column("Name").Zip(_window.Column("CreatedBy").Zip(_window.Column("ModifiedBy"), (c, m) => c + "/" + m),
            (name, people) => name + ": " + people);
        // A blank creator shows the dash, and with no lastModifiedBy the editor column is expected
        // to repeat the creator.
        Assert.Equal(new[] { "blank.xlsx: —/Bob", "both.docx: Анна/Bob", "creator.pptx: Анна/Анна" }, rows);
    }

    [Fact]
    public void TheGridMenuCopiesTheCellAndTheTabSeparatedRow()
    {
        MakeFiles(2);
        _window.Call("LoadFolder", _folder);
        _window.Grid.CurrentCell = _window.Grid.Rows[1].Cells["Name"];

        var menu = _window.Get<ContextMenuStrip>("_gridMenu");

        menu.Items[0].PerformClick();
        Assert.Equal("file02.txt", Clipboard.GetText());

        menu.Items[1].PerformClick();
        // The row is expected as tab-separated values in column order, with dashes for the empty
        // people columns and an empty last cell.
        Assert.Equal(string.Join("\t", "file02.txt", _window.Column("Created")[1], "—", _window.Column("Modified")[1], "—", ""),
            Clipboard.GetText());
    }
}
