/*
 * Implements IAuthoritativeActionPort over a JSON HTTP API for one fixed actor. It reads
 * definition text, captures actor state plus planning facts into a SupplySnapshot, looks up
 * command receipts, and posts commands. Every call goes through one HttpClient with a bearer
 * token, redirects disabled and a 60-second timeout. Non-success statuses become
 * HttpRequestException, and missing required fields become InvalidDataException. Actor ids are
 * checked on outgoing requests and on parsed responses, so the port neither acts on nor returns
 * data for another actor.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Execution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class HttpSupplyPort : IAuthoritativeActionPort, IDisposable
    {
        private readonly HttpClient client;
        private readonly Guid actorId;
        public HttpSupplyPort(Uri baseAddress, Guid actorId, string token)
        {
            if (!baseAddress.IsAbsoluteUri || (baseAddress.Scheme != Uri.UriSchemeHttps &&
                (baseAddress.Scheme != Uri.UriSchemeHttp || !baseAddress.IsLoopback)) ||
                !string.IsNullOrEmpty(baseAddress.UserInfo) || string.IsNullOrWhiteSpace(token) ||
                actorId == Guid.Empty)
                throw new ArgumentException("Use HTTPS, or loopback HTTP, with an actor and service token.");
            // Because redirects are not followed, a 3xx response reaches ReadResponseAsync as a
            // non-success status and throws.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            this.actorId = actorId;
        }

        public Task<string> ReadDefinitionAsync(CancellationToken cancellationToken)
        {
            return ReadTextAsync("definition", cancellationToken);
        }

        public async Task<SupplySnapshot> CaptureAsync(SupplyDefinition definition,
            CancellationToken cancellationToken)
        {
            // Paths are relative to BaseAddress. Under standard URI resolution, a base without a
            // trailing slash has its last segment replaced rather than extended.
            var root = JObject.Parse(await ReadTextAsync("actors/" +
                actorId.ToString("D"), cancellationToken).ConfigureAwait(false));
            var actor = root["actor"] as JObject ?? throw new
                System.IO.InvalidDataException("Actor snapshot missing.");
            // Required fields throw when absent or null. requiresPhysicalArrival and
            // mealsCompleted fall back to false and 0 when absent. worldPosition is null unless it
            // is a JSON object. A missing actorId or scenarioId reaches Guid.Parse as an empty
            // string and throws FormatException.
            var state = new ActorState(Guid.Parse(actor.Value<string>("actorId") ?? ""),
                Guid.Parse(actor.Value<string>("scenarioId") ?? ""), Required<int>(actor, "location"),
                Required<decimal>(actor, "positionX"), Required<decimal>(actor, "positionZ"), Required<bool>(actor, "fed"),
                Required<long>(actor, "version"), Required<int>(actor, "inventoryCapacity"),
                actor.Value<bool>("requiresPhysicalArrival"),
                actor["worldPosition"] is JObject pos ? new SupplyPosition(Required<double>(pos, "x"),
                    Required<double>(pos, "y"), Required<double>(pos, "z")) : null,
                actor.Value<int>("mealsCompleted"));
            if (state.ActorId != actorId)
                throw new System.IO.InvalidDataException("Snapshot belongs to a different actor.");
            var facts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // Every fact value must convert to int, and names are kept case-sensitive.
            foreach (var property in (root["facts"] as JObject ??
                throw new System.IO.InvalidDataException("Planning facts missing.")).Properties())
                facts.Add(property.Name, property.Value.ToObject<int>());
            return new SupplySnapshot(state, definition.Domain.CreateState(facts));
        }

        public async Task<ActionReceipt> FindReceiptAsync(Guid requestedActorId, Guid commandId,
            CancellationToken cancellationToken)
        {
            RequireActor(requestedActorId);
            using (var response = await client.GetAsync("actors/" + actorId.ToString("D") +
                "/commands/" + commandId.ToString("D"), cancellationToken).ConfigureAwait(false))
            {
                // A 404 means the command has no receipt and returns null. Any other non-success
                // status throws.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                var text = await ReadResponseAsync(response).ConfigureAwait(false);
                return Receipt(JObject.Parse(text));
            }
        }

        public async Task<ActionReceipt> ExecuteAsync(ActionRequest request, CancellationToken cancellationToken)
        {
            RequireActor(request.ActorId);
            var body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"),
                ["definitionVersion"] = request.DefinitionVersion,
                ["actionId"] = request.ActionId,
                ["expectedActorVersion"] = request.ExpectedActorVersion
            };
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync("actors/" + actorId.ToString("D") +
                "/commands", content, cancellationToken).ConfigureAwait(false))
            {
                var text = await ReadResponseAsync(response).ConfigureAwait(false);
                // The body is parsed as a receipt on any 2xx response, and the outcome comes from
                // its succeeded field.
                return Receipt(JObject.Parse(text));
            }
        }

        private async Task<string> ReadTextAsync(string path, CancellationToken ct)
        { using (var response = await client.GetAsync(path, ct).ConfigureAwait(false))
            return await ReadResponseAsync(response).ConfigureAwait(false); }

        private static async Task<string> ReadResponseAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("Supply server returned HTTP " +
                    ((int)response.StatusCode) + ".");
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private static T Required<T>(JObject value, string name)
        {
            // Treats an explicit JSON null the same as a missing property. For example,
            // {"location": null} throws InvalidDataException naming location.
            if (value[name] == null || value[name].Type == JTokenType.Null)
                throw new System.IO.InvalidDataException("Missing supply response field: " + name);
            return value[name].ToObject<T>();
        }

        private ActionReceipt Receipt(JObject json)
        {
            // Rebuilds the request echoed in the response, then verifies its actorId before
            // building the receipt. Movement data is read separately by
            // SupplyMovementJson.ReadReceipt.
            var request = new ActionRequest(Guid.Parse(Required<string>(json, "commandId")),
                Guid.Parse(Required<string>(json, "actorId")), Required<string>(json, "definitionVersion"),
                Required<string>(json, "actionId"), Required<long>(json, "expectedActorVersion"));
            RequireActor(request.ActorId);
            return new ActionReceipt(request, Required<bool>(json, "succeeded"),
                Required<string>(json, "reasonCode"), Required<long>(json, "actorVersion"),
                SupplyMovementJson.ReadReceipt(json));
        }

        private void RequireActor(Guid id)
        {
            if (id != actorId) throw new ArgumentException("This port controls a different actor.", "id");
        }

        public void Dispose() { client.Dispose(); }
    }
}
