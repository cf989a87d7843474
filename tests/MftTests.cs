/*
 * Runs MainForm's MFT pass against a prepared NTFS image, which NTFS_VOLUME points to before each
 * test. The tests load a folder or file and click _btnMft. They compare the Mft column with the
 * inode number stat prints, the time columns with fixed UTC values in local form, and CreatedBy
 * with expected SIDs. Other tests check batch loading, the errors for an unreadable or non-NTFS
 * volume, and records damaged in a throwaway copy of the image.
 */
using System.Diagnostics;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Runs on the NTFS volume that tests/run makes and mounts: NTFS_TEST_IMAGE is its image,
/// NTFS_TEST_FOLDER a folder on its mount, holding a-owned.txt (owner in $Secure:$SDS) and
/// file01..11.txt (resident descriptor), each created 1999-01-02 03:04:05 and modified
/// 2001-02-03 04:05:06 UTC; the folder filler beside it holds late300, whose record lies in a later
/// run of the fragmented $MFT.
/// </summary>
public sealed class MftTests : IDisposable
{
    /// <summary>
    /// Well-known SID of the builtin Administrators group.
    /// </summary>
    private const string Administrators = "S-1-5-32-544";
    // ntfs-3g's default mapping of uid 1000, as ntfssecaudit reports it.
    private const string User1000 = "S-1-5-21-3141592653-589793238-462843383-12000";

    /// <summary>
    /// Null when the variable is unset.
    /// </summary>
    private static readonly string Image = Environment.GetEnvironmentVariable("NTFS_TEST_IMAGE");
    private static readonly string Folder = Environment.GetEnvironmentVariable("NTFS_TEST_FOLDER");
    private readonly Window _window = new();

    public MftTests()
    {
        _window.Form.Show();
        // Reset for every test, because some tests change it.
        Environment.SetEnvironmentVariable("NTFS_VOLUME", Image);
    }

    public void Dispose() => _window.Dispose();

    /// <summary>
    /// Sorted by name to match the grid's row order.
    /// </summary>
    private static string[] Files => Directory.GetFiles(Folder).OrderBy(Path.GetFileName).ToArray();

    private static string Inode(string path)
    {
        // stat -c %i prints the inode number, which is read back as text.
        using var stat = Process.Start(new ProcessStartInfo("stat", $"-c %i \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        return stat.StandardOutput.ReadToEnd().Trim();
    }

    private static string Local(DateTime utc) => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    [Fact]
    public void ReadingTheFileTableFillsRecordTimesAndOwners()
    {
        _window.Call("LoadFolder", Folder);

        _window.Click("_btnMft");

        Assert.False(_window.Status.Visible, _window.Status.Text);
        // The first 10 files by name are shown, and a-owned.txt sorts ahead of file01.
        Assert.Equal(Files.Take(10).Select(Inode), _window.Column("Mft"));
        Assert.All(_window.Column("Created"), c => Assert.Equal(Local(new DateTime(1999, 1, 2, 3, 4, 5, DateTimeKind.Utc)), c));
        Assert.All(_window.Column("Modified"), c => Assert.Equal(Local(new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc)), c));
        Assert.Equal(new[] { User1000 }.Concat(Enumerable.Repeat(Administrators, 9)), _window.Column("CreatedBy"));
    }

    [Fact]
    public void ARecordInALaterFragmentOfTheMftIsRead()
    {
        // filler sits beside the test folder, in the same parent.
        string late = Path.Combine(Path.GetDirectoryName(Folder), "filler", "late300");
        _window.Call("LoadFile", late);

        _window.Click("_btnMft");

        Assert.False(_window.Status.Visible, _window.Status.Text);
        Assert.Equal(new[] { Inode(late) }, _window.Column("Mft"));
        Assert.Equal(new[] { Administrators }, _window.Column("CreatedBy"));
    }

    [Fact]
    public void TheNextBatchReadsTheFileTableOnlyAfterOnePassWorked()
    {
        _window.Call("LoadFolder", Folder);
        _window.Click("_btnYes");
        // Before any MFT pass, the next batch leaves the two new Mft cells null.
        Assert.Equal(new string[] { null, null }, _window.Column("Mft").Skip(10));

        _window.Call("LoadFolder", Folder);
        _window.Click("_btnMft");
        // After a successful pass, Yes reads the records of the new rows too.
        _window.Click("_btnYes");

        Assert.Equal(Files.Skip(10).Select(Inode), _window.Column("Mft").Skip(10));
        Assert.Equal(new[] { Administrators, Administrators }, _window.Column("CreatedBy").Skip(10));
    }

    [Fact]
    public void AVolumeThatCannotBeReadShowsItsError()
    {
        _window.Call("LoadFolder", Folder);

        Environment.SetEnvironmentVariable("NTFS_VOLUME", null);
        _window.Click("_btnMft");
        // With no volume set, opening fails and every Mft cell shows a dash.
        Assert.StartsWith("MFT: не удалось открыть том", _window.Status.Text);
        Assert.All(_window.Column("Mft"), c => Assert.Equal("—", c));

        // The test assembly is a readable file but not an NTFS volume.
        Environment.SetEnvironmentVariable("NTFS_VOLUME", typeof(MftTests).Assembly.Location);
        _window.Click("_btnMft");
        Assert.Matches(@"^MFT: том \\\\\.\\.* не NTFS$", _window.Status.Text);
    }

    [Fact]
    public void ADamagedRecordShowsWhatIsWrong()
    {
        // These files were written first, so their records (1024 bytes each) lie in the first run of
        // the copy's $MFT, which starts at its first cluster.
        string copy = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        File.Copy(Image, copy);
        Environment.SetEnvironmentVariable("NTFS_VOLUME", copy);
        // Each damage trips one check: a wrong signature, bytes 510-511 no longer equal to the
        // sequence number, and a cleared in-use bit at 0x16.
        var damages = new (int Offset, byte[] Bytes, string Error)[]
        {
            (0, new byte[] { (byte)'B', (byte)'A', (byte)'A', (byte)'D' }, "нет подписи FILE"),
            (510, new byte[] { 0xFF, 0xFF }, "неверная последовательность обновления"),
            (0x16, new byte[] { 0 }, "не используется")
        };
        try
        {
            using (var volume = new FileStream(copy, FileMode.Open, FileAccess.ReadWrite))
            {
                var boot = new byte[0x38];
                volume.Read(boot, 0, boot.Length);
                // Start cluster × bytes per sector × sectors per cluster, with the raw byte at
                // 0x0D used as is.
                long mft = BitConverter.ToInt64(boot, 0x30) * BitConverter.ToUInt16(boot, 0x0B) * boot[0x0D];
                for (int i = 0; i < damages.Length; i++)
                {
                    // Damages file01 to file03 (Files[0] is a-owned.txt) at record number × 1024
                    // plus the offset.
                    volume.Position = mft + long.Parse(Inode(Files[i + 1])) * 1024 + damages[i].Offset;
                    volume.Write(damages[i].Bytes, 0, damages[i].Bytes.Length);
                }
            }

            for (int i = 0; i < damages.Length; i++)
            {
                _window.Call("LoadFile", Files[i + 1]);
                _window.Click("_btnMft");
                // The status carries the record number and the check that failed.
                Assert.Equal($"MFT: запись {Inode(Files[i + 1])}: {damages[i].Error}", _window.Status.Text);
            }
        }
        finally
        {
            // The copy is deleted even when an assertion fails.
            File.Delete(copy);
        }
    }
}
