/*
 * Maps one relay message to and from JSON, using short wire names for each field. Writing and
 * reading share one options object. Parsing turns any exception, and any result without a type,
 * into null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OvrPager.Core;

/// <summary>One relay frame. Null fields are left out of the JSON.</summary>
public sealed class Envelope
{
    /// <summary>
    /// Only the write side of this option applies, so a missing field is null when read.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("from")] public string? From { get; set; }
    [JsonPropertyName("to")] public string? To { get; set; }
    [JsonPropertyName("ts")] public long? Ts { get; set; }
    [JsonPropertyName("pv")] public int? Pv { get; set; }
    [JsonPropertyName("caps")] public string[]? Caps { get; set; }
    [JsonPropertyName("name")] public string? DisplayName { get; set; }
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
    [JsonPropertyName("sig")] public string? Sig { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("rid")] public string? Rid { get; set; }
    [JsonPropertyName("entitled")] public bool? Entitled { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings, so the payload and avatar travel as
    /// text.
    /// </summary>
    [JsonPropertyName("payload")] public byte[]? Payload { get; set; }
    [JsonPropertyName("msgId")] public string? MsgId { get; set; }
    [JsonPropertyName("lobby")] public string? Lobby { get; set; }
    [JsonPropertyName("members")] public List<LobbyMemberDto>? Members { get; set; }
    [JsonPropertyName("handle")] public string? Handle { get; set; }
    [JsonPropertyName("uses")] public int? Uses { get; set; }
    [JsonPropertyName("ttl")] public long? Ttl { get; set; }
    [JsonPropertyName("online")] public bool? Online { get; set; }
    [JsonPropertyName("avatar")] public byte[]? Avatar { get; set; }
    [JsonPropertyName("watch")] public string[]? Watch { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>Null for text that isn't a JSON object with a type.</summary>
    public static Envelope? FromJson(string json)
    {
        // Malformed JSON and type mismatches both throw inside Deserialize; the catch makes them
        // all give null.
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(json, Opts);
            // The JSON literal null deserializes to a null env, and an object without "type" keeps
            // the "" default; both give null here.
            return string.IsNullOrEmpty(env?.Type) ? null : env;
        }
        catch { return null; }
    }
}
