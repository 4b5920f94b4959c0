namespace MiteTec.Core;

/// <summary>
/// Category hint for an insight.
/// </summary>
public enum InsightTone
{
    /// <summary>Observation that needs attention.</summary>
    Attention = 0,

    /// <summary>Positive observation.</summary>
    Positive = 1,

    /// <summary>Informational observation.</summary>
    Info = 2,
}
