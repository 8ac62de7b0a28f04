using System.Text.Json.Serialization;

namespace OvrPager.Core;

/// <summary>One lobby member as delivered by the relay in a lobby-members envelope payload.
/// Serialized with short single-char keys: k = public key, n = display name.</summary>
public sealed class LobbyMemberDto
{
    /// <summary>
    /// Only the JSON names travel on the wire; renaming the properties leaves them unchanged.
    /// </summary>
    [JsonPropertyName("k")] public string PublicKeyB64 { get; set; } = "";
    [JsonPropertyName("n")] public string Name { get; set; } = "";
}
