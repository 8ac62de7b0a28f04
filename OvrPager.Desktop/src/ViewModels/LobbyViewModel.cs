/*
 * Wraps core lobby and member models for display. LobbyViewModel takes name and member count once
 * at construction and raises change notifications through generated properties.
 * LobbyMemberViewModel holds no state of its own and reads every value from its model on each
 * access.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using OvrPager.Core;

namespace OvrPager.Desktop.ViewModels;

/// A lobby as the left rail sees it: name, member count, whether this lobby is
/// currently open, and whether it's the one being recorded.
public partial class LobbyViewModel : ObservableObject
{
    public Lobby Model { get; }
    public string Id => Model.Id;

    [ObservableProperty] private string _name;
    [ObservableProperty] private int _memberCount;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private string _recordLabel = "";

    public LobbyViewModel(Lobby model)
    {
        Model = model;
        // Setting the fields directly skips change notifications during construction. Later
        // updates must go through the generated Name and MemberCount properties.
        _name = model.Name;
        _memberCount = model.Members.Count;
    }

    /// <summary>
    /// Subtitle is computed rather than stored, so without this hook a binding would keep the old
    /// text after MemberCount changes.
    /// </summary>
    partial void OnMemberCountChanged(int value) => OnPropertyChanged(nameof(Subtitle));

    /// <summary>
    /// A count of 1 gives "just you". A count of 0 gives "0 members".
    /// </summary>
    public string Subtitle => MemberCount == 1 ? "just you" : $"{MemberCount} members";
}

/// One person inside an open lobby — the right panel.
public sealed class LobbyMemberViewModel
{
    private readonly LobbyMember _model;

    public LobbyMemberViewModel(LobbyMember model) => _model = model;

    public string Name => _model.Name;
    public bool IsSelf => _model.IsSelf;
    public string Subtitle => _model.IsSelf ? "you" : "member";
    public string Initials => Avatars.InitialsFor(_model.Name);
    /// <summary>
    /// The avatar colour is chosen from the public key, not the display name.
    /// </summary>
    public IBrush AvatarBrush => Avatars.BrushFor(_model.PublicKey);
}
