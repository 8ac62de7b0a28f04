using Avalonia.Media;
using OvrPager.Core;

namespace OvrPager.Desktop.ViewModels;

/// <summary>A request card: who claims to be asking, what they sent, and their key's fingerprint.</summary>
public sealed class PendingRequestViewModel(PendingRequest model)
{
    public string PublicKeyB64 => model.PublicKeyB64;
    public string ClaimedName => model.Name;
    public string Action => model.Kind == PayloadKind.Voice ? "and sent you a page" : "and wants to add you";
    public string Fingerprint => Core.Fingerprint.Format(model.PublicKey);
    public string Initials => Avatars.InitialsFor(model.Name);
    public IBrush AvatarBrush => Avatars.BrushFor(model.PublicKey);
}
