/*
 * Wraps a Contact for binding. Sync copies the name, presence and photo from the model into
 * observable properties. The selection, recording, sent and incoming flags and the record label
 * are not touched here.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using OvrPager.Core;

namespace OvrPager.Desktop.ViewModels;

/// <summary>One friend's tile: the contact plus the tile's live flags.</summary>
public partial class ContactViewModel : ObservableObject
{
    public Contact Model { get; }
    public string PublicKeyB64 => Model.PublicKeyB64;

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _online;
    [ObservableProperty] private Bitmap? _avatar;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isSent;
    [ObservableProperty] private bool _hasIncoming;
    [ObservableProperty] private string _recordLabel = "";

    public ContactViewModel(Contact model)
    {
        Model = model;
        // Assigning the backing field raises no change notification, and Sync then sets Name again
        // through the property.
        _name = model.Name;
        Sync();
    }

    public string Initials => Avatars.InitialsFor(Name);
    public IBrush AvatarBrush => Avatars.BrushFor(Model.PublicKey);

    /// <summary>Re-reads the name, presence and photo from the contact.</summary>
    public void Sync()
    {
        Name = Model.Name;
        Online = Model.Online;
        Avatar = MainViewModel.ToBitmap(Model.Avatar);
        // Initials has no backing field and is computed from Name, so its change must be raised by
        // hand for the view to refresh.
        OnPropertyChanged(nameof(Initials));
    }
}
