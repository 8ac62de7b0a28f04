namespace OvrPager.Core;

/// <summary>A friend: a display name over an Ed25519 public key.</summary>
public sealed class Contact
{
    public string Name { get; set; } = "";
    public byte[] PublicKey { get; init; } = Array.Empty<byte>();
    public string PublicKeyB64 => Convert.ToBase64String(PublicKey);
    public DateTimeOffset Added { get; init; } = DateTimeOffset.UtcNow;
    public byte[]? Avatar { get; set; }
    public bool Online { get; set; }
}

/// <summary>An inbound request from someone who is not a contact yet.</summary>
public sealed class PendingRequest
{
    public string Name { get; set; } = "";
    public byte[] PublicKey { get; init; } = Array.Empty<byte>();
    public string PublicKeyB64 => Convert.ToBase64String(PublicKey);
    /// <summary>A <see cref="PayloadKind"/>: contact-req or voice.</summary>
    public string Kind { get; set; } = PayloadKind.ContactReq;
    public DateTimeOffset FirstSeen { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A channel on the relay.</summary>
public sealed class Lobby
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Link => LobbyLink.Build(Id, Name, Code);
    public IReadOnlyList<LobbyMember> Members { get; set; } = Array.Empty<LobbyMember>();
}

public sealed class LobbyMember
{
    public byte[] PublicKey { get; init; } = Array.Empty<byte>();
    public string Name { get; init; } = "";
    public bool IsSelf { get; init; }
}

/// <summary>What a decrypted backup holds.</summary>
public sealed class BackupBundle
{
    public byte[] Seed { get; init; } = Array.Empty<byte>();
    public string DisplayName { get; init; } = "";
    public IReadOnlyList<BackupContact> Contacts { get; init; } = Array.Empty<BackupContact>();
}

/// <summary>A backup that can't be read: missing, corrupt, or the wrong passphrase.</summary>
public sealed class BackupException(string message) : Exception(message);
