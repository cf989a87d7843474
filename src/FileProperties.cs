/*
 * Gathers a file's name, creation and last-write times, and who created and last modified it.
 * Collect takes the creator from the file's security owner, falling back to a Windows Shell author
 * column. The modifier comes from a Shell "last saved by" column, then the author column. For
 * .docx, .xlsx and .pptx files, non-empty names from the package's core properties override both.
 * Each lookup swallows its own failures and returns the "—" placeholder, which Collect treats as
 * "not found".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;

namespace DalleTro;

internal sealed class FileProperties
{
    public string FileName { get; set; } = "";

    public string Created { get; set; } = "";

    public string CreatedBy { get; set; } = "";

    public string Modified { get; set; } = "";

    public string ModifiedBy { get; set; } = "";

    public static FileProperties Collect(string path)
    {
        var info = new FileInfo(path);
        var createdBy = GetOwner(path);
        if (createdBy == "—") createdBy = GetShellValue(path, IsAuthorColumn);
        var modifiedBy = GetShellValue(path, IsLastSavedByColumn);

        if (modifiedBy == "—") modifiedBy = GetShellValue(path, IsAuthorColumn);
        // Office values win over the owner and Shell values, but only when non-empty.
        if (TryGetOfficeMetadata(path, out var cb, out var mb))
        {
            if (!string.IsNullOrEmpty(cb)) createdBy = cb;
            if (!string.IsNullOrEmpty(mb)) modifiedBy = mb;
        }

        // The creator may itself still be the placeholder here.
        if (modifiedBy == "—") modifiedBy = createdBy;

        // Both times are local and formatted as day.month.year with a 24-hour clock.
        return new FileProperties
        {
            FileName = info.Name,
            Created = info.CreationTime.ToString("dd.MM.yyyy HH:mm:ss"),
            CreatedBy = createdBy,
            Modified = info.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss"),
            ModifiedBy = modifiedBy
        };
    }

    /// <summary>
    /// Blank input becomes "", so Collect's IsNullOrEmpty checks skip it.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    private static bool TryGetOfficeMetadata(string path, out string createdBy, out string modifiedBy)
    {
        createdBy = "";
        modifiedBy = "";
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased first, so ".DOCX" also qualifies.
        if (ext != ".docx" && ext != ".xlsx" && ext != ".pptx") return false;

        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("docProps/core.xml");
            if (entry is null) return false;

            using var stream = entry.Open();
            var doc = XDocument.Load(stream);
            // Matching on the local name ignores the XML namespace; the first match wins.
            createdBy = Clean(doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "creator")?.Value);
            modifiedBy = Clean(doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "lastModifiedBy")?.Value);
            // Returns true even if both names are empty; Collect then keeps its earlier values.
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string GetOwner(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Reads the owner as a SID and translates it to an account name; a failed translation
            // falls to the catch.
            if (info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier sid)
                return sid.Translate(typeof(NTAccount)).Value;
        }
        catch
        {
        }

        return "—";
    }

    /// <summary>
    /// Case-insensitive substring test covering Russian and English header text.
    /// </summary>
    private static bool IsAuthorColumn(string name) =>
        name.IndexOf("автор", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("author", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsLastSavedByColumn(string name) =>
        name.IndexOf("saved by", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("last saved", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("кем сохран", StringComparison.OrdinalIgnoreCase) >= 0;

    private static string GetShellValue(string path, Func<string, bool> matchesColumn)
    {
        try
        {
            var shellType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000")); // Shell.Application
            if (shellType is null) return "—";
            dynamic shell = Activator.CreateInstance(shellType);
            if (shell is null) return "—";

            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) return "—";

            dynamic ns = shell.NameSpace(dir);
            if (ns is null) return "—";
            dynamic item = ns.ParseName(Path.GetFileName(path));
            if (item is null) return "—";

            // Scans column indices 0 to 319, reading headers with a null item, and stops at the
            // first match.
            for (int i = 0; i < 320; i++)
            {
                string header;
                // A failing header read skips that index instead of aborting the scan.
                try { header = Convert.ToString(ns.GetDetailsOf(null, i)); } catch { continue; }
                if (string.IsNullOrWhiteSpace(header) || !matchesColumn(header)) continue;

                var value = Convert.ToString(ns.GetDetailsOf(item, i));
                // A blank value ends the search with the placeholder; later matching columns are
                // not tried.
                return string.IsNullOrWhiteSpace(value) ? "—" : value;
            }
        }
        catch
        {
        }

        return "—";
    }
}
