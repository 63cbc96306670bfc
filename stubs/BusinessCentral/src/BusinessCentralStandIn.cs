// Stand-in for the Business Central server that the server's stores call over HTTPS
// (https://{BcServerFqdn}:{BcServerODataPort}/{BcServerInstance}/api/ with Basic auth): hosts
// the OData API on Kestrel with a self-signed certificate for localhost. Started from the
// command line (Main) or in-process by a test (StartAsync on 127.0.0.1, port 0).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace forever.Stubs.BusinessCentral;

public sealed class BusinessCentralStandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private BusinessCentralStandIn(WebApplication app)
    {
        this.app = app;
        Port = new Uri(app.Urls.First()).Port;
    }

    /// <summary>The port the first address is bound to (the chosen one when asked for port 0).</summary>
    public int Port { get; }

    /// <summary>--options FILE (the stores' options file: Username, Password, CompanyId),
    /// --urls (default https://localhost:7048), --data FILE to keep the data across restarts.</summary>
    public static async Task Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        var options = JsonNode.Parse(File.ReadAllText(config["options"]
            ?? throw new ArgumentException("Usage: --options bc-options.json [--urls https://localhost:7048] [--data bc-data.json]")))!.AsObject();
        await using var standIn = await StartAsync((string)options["Username"]!, (string)options["Password"]!,
            Guid.Parse((string)options["CompanyId"]!), config["data"], config["urls"] ?? "https://localhost:7048");
        Console.WriteLine("Business Central stand-in listening on " + string.Join(", ", standIn.app.Urls));
        await standIn.app.WaitForShutdownAsync();
    }

    public static async Task<BusinessCentralStandIn> StartAsync(string username, string password, Guid companyId,
        string? dataFile = null, string urls = "https://127.0.0.1:0")
    {
        var certificate = Certificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        var service = new ODataService(new EntityStore(dataFile), companyId);
        string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        app.Run(context => Serve(context, service, credentials));
        await app.StartAsync();
        return new BusinessCentralStandIn(app);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>Any path ".../api/..." is the API root, whatever the instance name before it.</summary>
    private static async Task Serve(HttpContext context, ODataService service, string credentials)
    {
        var request = context.Request;
        string path = request.Path.Value ?? "";
        int api = path.IndexOf("/api/", StringComparison.Ordinal);
        (int Status, JsonNode? Body) result;
        // Only the one configured user name and password are accepted, compared as the whole
        // Authorization header text. A Business Central server checks Basic credentials against
        // its own users, so any of them could sign in there.
        if (request.Headers.Authorization.ToString() != credentials)
        {
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"Business Central\"";
            result = (401, ODataService.Error("Unauthorized", "The user name or password is not valid."));
        }
        else if (api < 0) result = (404, ODataService.Error("BadRequest_NotFound", "No API at '" + path + "'."));
        else
        {
            string text = await new StreamReader(request.Body).ReadToEndAsync();
            JsonObject? body = null;
            string? invalid = null;
            if (text.Trim().Length > 0)
                try { body = JsonNode.Parse(text) as JsonObject ?? throw new JsonException("The body is not a JSON object."); }
                catch (JsonException e) { invalid = e.Message; }
            result = invalid != null ? (400, ODataService.Error("BadRequest", invalid))
                : service.Handle(request.Method, path[(api + 5)..], request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
                    request.Headers.IfMatch.ToString(), request.Headers["Prefer"].ToString(), body,
                    request.Scheme + "://" + request.Host + path[..(api + 5)]);
        }
        context.Response.StatusCode = result.Status;
        if (result.Body == null) return;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(result.Body.ToJsonString(EntityStore.Json));
    }

    /// <summary>localhost.crt/.key in $FOREVER_BC_CERT_DIR or ~/.forever-bc; made here when missing.
    /// stubs/BusinessCentral/trust-localhost.sh makes the same pair and trusts it on this machine.</summary>
    private static X509Certificate2 Certificate()
    {
        string directory = Environment.GetEnvironmentVariable("FOREVER_BC_CERT_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".forever-bc");
        string certificate = Path.Combine(directory, "localhost.crt"), key = Path.Combine(directory, "localhost.key");
        if (!File.Exists(certificate) || !File.Exists(key))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(directory);
            File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certificate, made.ExportCertificatePem());
            Console.Error.WriteLine("Made " + certificate + "; trust it with stubs/BusinessCentral/trust-localhost.sh.");
        }
        return X509Certificate2.CreateFromPemFile(certificate, key);
    }
}
