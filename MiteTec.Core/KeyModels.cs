/*
 * Plain data types that System.Text.Json binds to snake_case JSON fields: entitlement details, a
 * latest-release envelope, a verify envelope, and an error envelope whose detail carries a code
 * and a message. String fields default to empty, so an absent field leaves them empty rather than
 * null; ExpiresAt is the exception.
 */
using System.Text.Json.Serialization;

namespace MiteTec.Core;

/// <summary>Entitlement details; only a masked key is carried.</summary>
public sealed class AddonKeyInfo {
    [JsonPropertyName("key_masked")] public string KeyMasked { get; set; } = "";
    [JsonPropertyName("tier")] public string Tier { get; set; } = "";
    [JsonPropertyName("bound_devices")] public int BoundDevices { get; set; }
    [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
    /// <summary>
    /// Nullable, so a missing expires_at stays null rather than becoming an empty string.
    /// </summary>
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
}

public sealed class KeyLatestEnvelope {
    [JsonPropertyName("requires_key")] public bool RequiresKey { get; set; }
    [JsonPropertyName("release")] public ReleaseManifest? Release { get; set; }
}

/// <summary>Verify-only response.</summary>
public sealed class KeyVerifyEnvelope {
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("key_info")] public AddonKeyInfo? KeyInfo { get; set; }
    [JsonPropertyName("release")] public ReleaseManifest? Release { get; set; }
}

public sealed class ApiErrorEnvelope {
    /// <summary>
    /// Null when the response carries no error object.
    /// </summary>
    [JsonPropertyName("error")] public ApiErrorDetail? Error { get; set; }
}

public sealed class ApiErrorDetail {
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}
