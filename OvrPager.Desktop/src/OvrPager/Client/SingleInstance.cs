/*
 * Keeps a single running copy of the app and lets later launches hand text to it. Acquire creates
 * or opens the named mutex and marks the process primary only if it created it. The primary calls
 * StartServer, which repeatedly accepts one pipe connection at a time and passes each non-empty
 * UTF-8 string to the callback. A non-primary process calls TryForwardToPrimary and then exits.
 * Dispose stops the server loop and gives the mutex back.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace OvrPager.Client;

/// <summary>
/// Single-instance guard for the desktop app.
///
///   * A named Mutex (Global\OVRPager.SingleInstance.v1) atomically elects
///     one app.
///   * A named pipe (OVRPager.UriPipe.v1) carries ovrpager: URIs from a
///     second launch (deep link / URI handler) to the running instance.
///
/// Whoever holds the mutex runs the pipe SERVER. A second launch that loses
/// the mutex race becomes a CLIENT.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private CancellationTokenSource? _serverCts;

    public bool IsPrimary { get; }

    private SingleInstance(Mutex mutex, bool isPrimary)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    public static SingleInstance Acquire()
    {
        // With initiallyOwned true, the calling thread gets ownership only when the mutex is newly
        // created; if another process already holds the name, createdNew is false and this copy is
        // secondary.
        var mutex = new Mutex(true, "Global\\OVRPager.SingleInstance.v1", out var createdNew);
        return new SingleInstance(mutex, createdNew);
    }

    /// <summary>
    /// Second-launch path: forward our ovrpager: protocol URI over the
    /// named pipe so the primary can react, then let this process exit.
    /// Returns true when the message was written to the pipe.
    /// </summary>
    public static bool TryForwardToPrimary(string message, int timeoutMs = 2000)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                serverName: ".",
                pipeName: "OVRPager.UriPipe.v1",
                direction: PipeDirection.Out);
            // Throws TimeoutException when no server accepts within timeoutMs; the catch turns
            // that into false.
            client.Connect(timeoutMs);
            var payload = Encoding.UTF8.GetBytes(message);
            // No length prefix or delimiter is sent; the server reads until this stream closes at
            // the end of the using block, so the close marks the end of the message.
            client.Write(payload, 0, payload.Length);
            client.Flush();
            return true;
        }
        catch
        {
            // No primary listening: no one to hand off to.
            return false;
        }
    }

    /// <summary>
    /// Start the named-pipe server on a background task. All incoming strings
    /// (ovrpager: URIs) are handed to the callback, which is expected to
    /// marshal to the UI thread.
    /// </summary>
    public void StartServer(Action<string> onMessage, CancellationToken ct)
    {
        if (!IsPrimary) return;
        // Linking means either the caller's token or Dispose can stop the loop.
        _serverCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = Task.Run(() => ServerLoopAsync(onMessage, _serverCts.Token));
    }

    private static async Task ServerLoopAsync(Action<string> onMessage, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A single instance allows one client at a time; a fresh server is made each pass
                // after the previous one is disposed, and a client arriving in between waits
                // inside Connect.
                using var server = new NamedPipeServerStream(
                    pipeName: "OVRPager.UriPipe.v1",
                    direction: PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var ms = new MemoryStream();
                var buf = new byte[4096];
                int n;
                // ReadAsync returns 0 once the client closes, so a 10000-byte message arrives as
                // 4096 + 4096 + 1808 and is joined in ms.
                while ((n = await server.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    ms.Write(buf, 0, n);
                // Trim drops surrounding whitespace, so a whitespace-only message is ignored.
                var uri = Encoding.UTF8.GetString(ms.ToArray()).Trim();
                if (uri.Length > 0)
                {
                    try { onMessage(uri); }
                    catch { /* a bad message must never kill the server */ }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it; any other cancellation falls
                // to the general catch, which pauses 250 ms and retries.
                return;
            }
            catch
            {
                // Pipe-level hiccup (client died mid-send, etc.) — keep serving.
                try { await Task.Delay(250, ct).ConfigureAwait(false); }
                catch { return; }
            }
        }
    }

    public void Dispose()
    {
        try { _serverCts?.Cancel(); } catch { }
        try
        {
            // Only the primary owns the mutex, so only it releases it.
            if (IsPrimary) _mutex.ReleaseMutex();
        }
        catch { }
        _mutex.Dispose();
    }
}
