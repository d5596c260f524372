namespace GalreVik.Application.Hardware;

/// <summary>
/// Text alignment.
/// </summary>
public enum PrintAlign
{
    /// <summary>Start aligned.</summary>
    Start,

    /// <summary>Centered.</summary>
    Center,

    /// <summary>End aligned.</summary>
    End
}
