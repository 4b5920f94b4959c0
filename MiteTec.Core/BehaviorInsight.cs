namespace MiteTec.Core;

/// <summary>
/// One finding shown under 关键发现. Evidence quotes the numbers it rests on; Suggestion is empty
/// when there is no advice.
/// </summary>
public sealed class BehaviorInsight
{
    public InsightTone Tone { get; set; }
    public bool LowSample { get; set; }
    public string Title { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Suggestion { get; set; } = "";
}
