// Stand-in for the game server: its command line. Runs until Ctrl+C or SIGTERM; each line typed on
// its console is an operator's command (GameServer.Operator).
using System.Globalization;
using System.Runtime.InteropServices;
using forever.Stubs.GameServer;

const string Usage = "usage: GameServer [--port 27017] [--bc bc-options.json [--journal goap-world-SEED.journal]] [--seed N] [--radius 97000] [--hours 8] [--key game-server.key] [--admin name,name] [--asset-port 5080]";
var options = new GameServerOptions();
try
{
    for (int i = 0; i < args.Length; i += 2)
    {
        if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + args[i]);
        string value = args[i + 1];
        switch (args[i])
        {
            case "--port": options.Port = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "--bc": options.BusinessCentral = value; break;
            case "--journal": options.Journal = value; break;
            case "--seed": options.Seed = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "--radius": options.Radius = double.Parse(value, CultureInfo.InvariantCulture); break;
            case "--hours": options.Hours = double.Parse(value, CultureInfo.InvariantCulture); break;
            case "--key": options.KeyPath = value; break;
            case "--admin": options.Admins = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); break;
            case "--asset-port": options.AssetPort = int.Parse(value, CultureInfo.InvariantCulture); break;
            default: throw new ArgumentException("unknown option " + args[i]);
        }
    }
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(Usage);
    return 2;
}

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
using var server = new GameServer(options, line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line));
server.Start();
new Thread(() => { for (string? line; (line = Console.ReadLine()) != null;) server.Operator(line); }) { IsBackground = true, Name = "GameServer console" }.Start();
stop.Wait();
return 0;
