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
    private readonly BusinessCentralStandIn standIn;
    public readonly string OptionsFile = Path.GetTempFileName();

    public BusinessCentralWorld()
    {
        var company = Guid.NewGuid();
        standIn = BusinessCentralStandIn.StartAsync("forever", "test", company).GetAwaiter().GetResult();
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

    public void Dispose()
    {
        World.Dispose();
        standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(OptionsFile);
    }
}

[CollectionDefinition("bc-world")]
public sealed class BusinessCentralCollection : ICollectionFixture<BusinessCentralWorld> { }
