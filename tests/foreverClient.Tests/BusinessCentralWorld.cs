using forever.Goap.Authority;
using forever.Stubs.BusinessCentral;
using Newtonsoft.Json.Linq;

namespace forever.Client.Tests;

/// <summary>
/// The game-server stand-in with its stores in Business Central: the Business Central stand-in in
/// this process, with a company of its own, and the server given its options file (which publishes
/// the user defaults it ships with there). Its settlement host keeps its world there too, so it
/// founds settlements.
/// </summary>
public sealed class BusinessCentralWorld : IDisposable
{
    private BusinessCentralStandIn standIn;
    private readonly Guid company = Guid.NewGuid();
    private readonly string? dataFile;
    public readonly string OptionsFile = Path.GetTempFileName();

    public BusinessCentralWorld() : this(null) { }

    /// <summary>With a data file, the stand-in keeps its rows across an <see cref="Outage"/>.</summary>
    internal BusinessCentralWorld(string? dataFile)
    {
        this.dataFile = dataFile;
        standIn = BusinessCentralStandIn.StartAsync("forever", "test", company, dataFile).GetAwaiter().GetResult();
        File.WriteAllText(OptionsFile, new JObject
        {
            ["BcServerFqdn"] = "127.0.0.1", ["BcServerInstance"] = "BC", ["BcServerODataPort"] = standIn.Port.ToString(),
            ["CompanyId"] = company.ToString(), ["Username"] = "forever", ["Password"] = "test"
        }.ToString());
        Options = BusinessCentralOptions.Load(OptionsFile);
        World = new GameWorld(OptionsFile);
    }

    public BusinessCentralOptions Options { get; }
    public GameWorld World { get; }

    /// <summary>The name of the first settlement the host founded (waited for on first use).</summary>
    public string Settlement => settlement ??= System.Text.RegularExpressions.Regex.Match(World.WaitFor("first settlement '", 120), "'(.+)'").Groups[1].Value;
    private string? settlement;

    /// <summary>Business Central is away while <paramref name="during"/> runs, then back on its port with its rows.</summary>
    public void Outage(Action during)
    {
        standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        during();
        standIn = BusinessCentralStandIn.StartAsync("forever", "test", company, dataFile, "https://127.0.0.1:" + standIn.Port).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        World.Dispose();
        standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(OptionsFile);
        if (dataFile != null) File.Delete(dataFile);
    }
}

[CollectionDefinition("bc-world")]
public sealed class BusinessCentralCollection : ICollectionFixture<BusinessCentralWorld> { }
