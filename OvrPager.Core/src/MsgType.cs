/*
 * Constant message-type strings, lowercase and hyphenated, covering authentication, redemption and
 * entitlement, registration, send, deliver and ack, presence, ping and pong, lobby operations, and
 * handle operations with minted, resolved and error forms. Callers compare against these values
 * rather than repeating the literals.
 */
namespace OvrPager.Core;

public static class MsgType
{
    public const string Auth = "auth";
    public const string Challenge = "challenge";
    public const string Redeem = "redeem";
    public const string Entitlement = "entitlement";
    public const string Register = "register";
    public const string Send = "send";
    public const string Deliver = "deliver";
    public const string Ack = "ack";
    public const string Presence = "presence";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string LobbyCreate = "lobby-create";
    public const string LobbyJoin = "lobby-join";
    public const string LobbyLeave = "lobby-leave";
    public const string LobbyMembers = "lobby-members";
    public const string HandleResolve = "handle-resolve";
    public const string HandleRotate = "handle-rotate";
    public const string HandleMint = "handle-mint";
    public const string HandleInfo = "handle-info";
    public const string HandleMinted = "handle-minted";
    public const string HandleResolved = "handle-resolved";
    public const string HandleError = "handle-error";
}
