using forever.Goap.Authority;
using forever.RuntimeSupport;
using forever.Stubs.BusinessCentral;
using Newtonsoft.Json.Linq;

namespace forever.Client.Tests;

/// <summary>
/// The game-server stand-in with its stores in Business Central: the Business Central stand-in in
/// this process, holding the defaults an operator publishes for new accounts, and the server given
/// its options file. Its settlement host keeps its world there too, so it founds settlements.
/// </summary>
public sealed class BusinessCentralWorld : IDisposable
{
    public const string Defaults = """{"graphics":{"objectDistance":600},"ui":{"language":"de"}}""";
    private readonly BusinessCentralStandIn standIn;
    private readonly string optionsFile = Path.GetTempFileName();

    public BusinessCentralWorld()
    {
        var company = Guid.NewGuid();
        standIn = BusinessCentralStandIn.StartAsync("forever", "test", company).GetAwaiter().GetResult();
        File.WriteAllText(optionsFile, new JObject
        {
            ["BcServerFqdn"] = "127.0.0.1", ["BcServerInstance"] = "BC", ["BcServerODataPort"] = standIn.Port.ToString(),
            ["CompanyId"] = company.ToString(), ["Username"] = "forever", ["Password"] = "test"
        }.ToString());
        Options = BusinessCentralOptions.Load(optionsFile);
        using (var settings = new BusinessCentralSettingsStore(Options))
            settings.SaveExactAsync(null, "GAME", "", "user_defaults", Defaults, SettingsSync.Hash(Defaults), "operator", CancellationToken.None)
                .GetAwaiter().GetResult();
        World = new GameWorld(optionsFile);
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
        File.Delete(optionsFile);
    }
}

[CollectionDefinition("bc-world")]
public sealed class BusinessCentralCollection : ICollectionFixture<BusinessCentralWorld> { }
