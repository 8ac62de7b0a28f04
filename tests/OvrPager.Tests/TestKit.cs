using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using NAudio.Wave;
using OvrPager.Engine;
using OvrPager.Relay;

// The tests share process-wide settings (the audio stand-in's environment, the app data folder).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OvrPager.Tests;

/// <summary>Shared test helpers: temp folders, polling, a relay stand-in run inside the test process.</summary>
public static class TestKit
{
    private static readonly Lazy<string> Relay = new(() => StartRelay(FreePort()));

    public static string RelayUrl => Relay.Value;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Starts a relay stand-in on <paramref name="port"/> and returns its URL.</summary>
    public static string StartRelay(int port)
    {
        WebApplication app = RelayServer.Build(port);
        app.StartAsync().GetAwaiter().GetResult();
        return RelayUrlAt(port);
    }

    public static string RelayUrlAt(int port) => $"ws://localhost:{port}/ws";

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ovrpager-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static async Task<bool> Until(Func<bool> condition, int timeoutMs = 10000)
    {
        for (int waited = 0; waited < timeoutMs; waited += 50)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }

    /// <summary>An engine with its own data folder, named <paramref name="name"/>, connected to the test relay.</summary>
    public static async Task<OvrPagerEngine> StartEngine(string name)
    {
        var engine = NewEngine(name);
        await engine.StartAsync();
        Assert.True(await Until(() => engine.MyHandle != ""), "engine never authenticated");
        return engine;
    }

    /// <summary>An engine set up for the test relay (or <paramref name="relayUrl"/>) but not started.</summary>
    public static OvrPagerEngine NewEngine(string name, string? relayUrl = null)
    {
        string dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "config.json"), $$"""{"relayUrl":"{{relayUrl ?? RelayUrl}}","displayName":"{{name}}"}""");
        return new OvrPagerEngine(dir);
    }

    /// <summary>A WAV of a 440 Hz tone, 16-bit mono 48 kHz, for the microphone stand-in.</summary>
    public static string ToneWav(double seconds)
    {
        string path = Path.Combine(TempDir(), "tone.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 1));
        for (int i = 0; i < (int)(48000 * seconds); i++)
            writer.WriteSamples([(short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 48000))], 0, 1);
        return path;
    }
}
