// Relay stand-in: a small in-memory replacement for the relay server, which is not in this
// repository. It speaks the relay's JSON frames over WebSockets on loopback only (default
// ws://localhost:8080/ws; "/" works too; `--port N` picks another port). State lives in memory
// while it runs. It is also a billing stand-in: every pass code is answered `entitled: false`.
using OvrPager.Relay;

int port = 8080;
int at = Array.IndexOf(args, "--port");
if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);
var app = RelayServer.Build(port);
Console.WriteLine($"Relay stand-in listening on ws://localhost:{port}/ws");
app.Run();
