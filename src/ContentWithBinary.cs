namespace CaldaTra;

/// <summary>
/// <see cref="ContentWithBinary"/> stores the binary PDF data together with its <see cref="DocumentContent"/>.
/// </summary>
public class ContentWithBinary
{
    /// <summary>
    /// Raw PDF bytes that belong to the same state as Content.
    /// </summary>
    public byte[] BinaryState { get; set; }

    /// <summary>
    /// Starts as an empty content rather than null, so comparisons work before the first update.
    /// </summary>
    public DocumentContent Content { get; set; } = new();
}
