// Stands in for the Freebox devices on the network: Freebox [--no-server] [--no-player | --player "Name=code"...] [--content DIR | --no-content]
using System.Runtime.InteropServices;
using Freebox;

bool server = true, defaultPlayers = true;
var players = new List<(string name, string code)>();
string content = Path.Combine(AppContext.BaseDirectory, "content");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--no-server") server = false;
    else if (args[i] == "--no-player") defaultPlayers = false;
    else if (args[i] == "--player" && i + 1 < args.Length && args[++i].Contains('=')) players.Add((args[i][..args[i].LastIndexOf('=')], args[i][(args[i].LastIndexOf('=') + 1)..]));
    else if (args[i] == "--content" && i + 1 < args.Length) content = args[++i];
    else if (args[i] == "--no-content") content = null;
    else { Console.Error.WriteLine("usage: Freebox [--no-server] [--no-player | --player \"Name=code\"...] [--content DIR | --no-content]"); return 2; }
}
if (players.Count == 0 && defaultPlayers) players = [("Freebox Player", "12345678"), ("Freebox Player Salon", "87654321")];

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
using (Devices.Start(server, players, content))
{
    Console.WriteLine($"Freebox stand-ins ready: server={server}, players={string.Join(", ", players.Select(p => p.name))}, content={content}");
    await stop.Task;
}
return 0;
