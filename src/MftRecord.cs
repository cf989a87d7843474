namespace DalleTro;

/// <summary>
/// What one file's record in the NTFS Master File Table holds for the grid; Error is set when the
/// record could not be read, and the other values then stay empty.
/// </summary>
internal sealed class MftRecord
{
    public long RecordNumber { get; set; }

    public DateTime? Created { get; set; }

    public DateTime? Modified { get; set; }

    public string OwnerSid { get; set; } = "";

    public string Error { get; set; } = "";
}
