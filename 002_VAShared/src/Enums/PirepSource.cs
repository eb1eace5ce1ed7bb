namespace VAShared.Enums;

/// <summary>
/// Where a PIREP came from.
/// </summary>
public enum PirepSource
{
    /// <summary>
    /// Values are explicit so the numbers stay fixed if members are reordered.
    /// </summary>
    Manual = 0,
    Acars = 1,
}
