using OvrPager.Core;

namespace OvrPager.Client.Ui;

/// Presentation state for one live contact, layered over the authoritative Contact.
public sealed class ContactView {
    public required Contact Contact { get; init; }
    public bool Hovered { get; set; }
    public RecordState Record { get; set; }
    public double RecordStartedAt { get; set; }   // seconds since device start (animation clock)
    public double SentFlashUntil { get; set; }
    public double IncomingGlowUntil { get; set; }
    public double HoverEnteredAt { get; set; }  // boot-clock of the last hover-on (for smooth cable)
    public double HoverLeftAt { get; set; }     // boot-clock of the last hover-off
    public double ReleasedAt { get; set; }      // boot-clock the hold-to-talk transmit fired (idempotency)
    public double SentAt { get; set; }          // boot-clock the transmit handed off
    public double SendingStartedAt { get; set; } // boot-clock the "sending…" phase began (after hand-off)
    public double IncomingAt { get; set; }
}

/// A clickable screen region: a contact disk, or a fixed toolbar button.
public readonly struct HitRegion {
    public enum Kind { Contact, More, Back, Copy, PrevPage, NextPage, OpenFriendCode, OpenSettings, OpenProfile,
        OpenContacts, TuneChannel, LeaveChannel, JoinChannel, CreateChannel, ChannelTalk, Accept, Ignore, Block, NextPending,
        ToggleContactsOnly, ToggleDuckAudio, ToggleDnd, AddFriend, RemoveContact, Unlock }

    public Kind Type { get; }
    public ContactView? Contact { get; }
    public Lobby? Lobby { get; }
    public float X { get; }
    public float Y { get; }
    public float W { get; }
    public float H { get; }

    public HitRegion(Kind type, ContactView? contact, float x, float y, float w, float h, Lobby? lobby = null) {
        Type = type;
        Contact = contact;
        Lobby = lobby;
        X = x;
        Y = y;
        W = w;
        H = h;
    }

    public float CenterX => X + W / 2f;
    public float CenterY => Y + H / 2f;
    /// <summary>
    /// Taken from the shorter side, so a non-square contact region still hit-tests as a circle
    /// inside its box.
    /// </summary>
    public float Radius => Math.Min(W, H) / 2f;
    public bool Contains(float u, float v) {
        if (Type == Kind.Contact) {
            // A 100x100 contact accepts points up to 57.5 from the centre: past the box's sides
            // but still short of its corners.
            float dx = u - CenterX, dy = v - CenterY, reach = Radius * 1.15f;  // slight slack
            return dx * dx + dy * dy <= reach * reach;
        }
        // All four edges are inclusive, so a point on an edge shared by two adjacent buttons falls
        // inside both.
        return u >= X && u <= X + W && v >= Y && v <= Y + H;
    }
}
