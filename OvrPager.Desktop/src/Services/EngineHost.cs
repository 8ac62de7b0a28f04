using OvrPager.Client;
using OvrPager.Core;

namespace OvrPager.Desktop.Services;

/// <summary>
/// What the window drives: the engine when this copy owns the relay connection, or nothing when it
/// is a companion of a running copy, which then receives its links over the single-instance pipe.
/// </summary>
public sealed class EngineHost(IOvrPagerApp? app, string? startupLink = null)
{
    public enum LinkResult { Added, Forwarded, Invalid, Unavailable }

    public IOvrPagerApp? App { get; } = app;
    public bool OwnsConnection => App != null;

    /// <summary>Connects the engine, then handles a link the program was started with.</summary>
    public async Task StartAsync()
    {
        if (App == null) return;
        await App.StartAsync();
        if (startupLink != null) AddOrForwardLink(startupLink);
    }

    /// <summary>An owner joins a channel link or adds a contact link; a companion forwards it.</summary>
    public LinkResult AddOrForwardLink(string link)
    {
        if (App == null)
        {
            if (!link.StartsWith("ovrpager:", StringComparison.OrdinalIgnoreCase)) return LinkResult.Invalid;
            return SingleInstance.TryForwardToPrimary(link) ? LinkResult.Forwarded : LinkResult.Unavailable;
        }
        if (LobbyLink.TryParse(link, out _, out _, out _))
        {
            _ = App.JoinLobbyAsync(link).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return LinkResult.Added;
        }
        try
        {
            App.AddContactFromLink(link);
            return LinkResult.Added;
        }
        catch (ArgumentException) { return LinkResult.Invalid; }
    }
}
