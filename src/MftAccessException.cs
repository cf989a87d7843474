namespace DalleTro;

/// <summary>
/// The volume could not be opened or read, so no record of it can be.
/// </summary>
internal sealed class MftAccessException : Exception
{
    public MftAccessException(string message) : base(message)
    {
    }
}
