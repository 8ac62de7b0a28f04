/*
 * Maps the update manifest to JSON with fixed property names. ToBytes and Parse share one options
 * instance, indented with nulls omitted, so the bytes ToBytes produces for signing have a set
 * form. NotesUrl is left out entirely when it is null, and Parse returns null instead of throwing
 * on malformed JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OvrPager.Core.Update;

/// <summary>Signed update manifest.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("artifactUrl")] public string ArtifactUrl { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("pubDate")] public DateTimeOffset PubDate { get; set; }
    [JsonPropertyName("notesUrl")] public string? NotesUrl { get; set; }

    /// <summary>Serializer options used for the manifest bytes that are signed and verified.</summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Opts);
    public static UpdateManifest? Parse(ReadOnlySpan<byte> json)
    {
        try { return JsonSerializer.Deserialize<UpdateManifest>(json, Opts); }
        catch { return null; }
    }
}
