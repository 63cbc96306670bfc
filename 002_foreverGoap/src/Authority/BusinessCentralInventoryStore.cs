/*
 * Reads and writes actor, supply-site, inventory and command state in a remote OData API, turning
 * its JSON rows into the Execution types and raising typed errors on failure. Every public call
 * builds a path under one of the two company-scoped roots set in the constructor, sends it through
 * the shared http helper, and parses the reply with ReadResponseAsync, Rows and Value. CommitAsync
 * posts a command and, when the post fails, looks for a receipt already stored under the same
 * command id, so a retried command returns its earlier receipt. Every receipt is checked against
 * the request it answers before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.Goap.Execution;

namespace forever.Goap.Authority
{
    /// <summary>
    /// Raised for any non-success response read by ReadResponseAsync; the message carries the
    /// numeric status and the error code, e.g. "(409, somecode)".
    /// </summary>
    public sealed class BusinessCentralApiException : Exception
    {
        public BusinessCentralApiException(HttpStatusCode status, string code)
            : base("Business Central request failed (" + (int)status + ", " + code + ").")
        {
            Status = status;
            Code = code;
        }
        public HttpStatusCode Status { get; }
        public string Code { get; }
    }

    public sealed class BusinessCentralInventoryStore : IInventoryAuthorityStore, IDisposable
    {
        private readonly BusinessCentralHttp http;
        private readonly string simulationPath;
        private readonly string inventoryPath;

        public BusinessCentralInventoryStore(BusinessCentralOptions options, HttpMessageHandler handler = null)
        {
            // All requests go through this one helper, which is released in Dispose.
            http = new BusinessCentralHttp(options, handler, false);
            // The company id in hyphenated "D" form scopes both the simulation and the inventory
            // roots to one company.
            string tenant = "/companies(" + options.CompanyId.ToString("D") + ")/";
            simulationPath = "forever/simulation/v1.0" + tenant;
            inventoryPath = "forever/inventory/v2.0" + tenant;
        }

        /// <summary>
        /// Fails with InvalidDataException when any listed field is missing or null; the three
        /// world-position fields are read only when hasWorldPosition is true, and otherwise the
        /// position is null.
        /// </summary>
        public async Task<ActorState> ReadActorAsync(Guid actorId, CancellationToken cancellationToken)
        {
            JObject json = await GetAsync(simulationPath + "actors(" + actorId.ToString("D") + ")", cancellationToken).ConfigureAwait(false);
            return new ActorState(GuidValue(json, "actorId"), GuidValue(json, "scenarioId"),
                Value<int>(json, "locationIndex"), Value<decimal>(json, "positionX"), Value<decimal>(json, "positionZ"),
                Value<bool>(json, "fed"), Value<long>(json, "version"),
                Value<int>(json, "inventoryCapacity"), Value<bool>(json, "requiresPhysicalArrival"),
                Value<bool>(json, "hasWorldPosition")
                    ? new SupplyPosition(Value<double>(json, "worldPositionX"), Value<double>(json, "worldPositionY"), Value<double>(json, "worldPositionZ"))
                    : null,
                Value<int>(json, "mealsCompleted"));
        }

        public async Task<IReadOnlyList<SupplySite>> ReadSitesAsync(Guid scenarioId, CancellationToken cancellationToken)
        {
            // Spaces in the OData $filter are percent-encoded by hand, and the scenario GUID is
            // left unquoted in the expression.
            JObject json = await GetAsync(simulationPath + "sites?$filter=scenarioId%20eq%20" + scenarioId.ToString("D"), cancellationToken).ConfigureAwait(false);
            var sites = new List<SupplySite>();
            foreach (JObject row in Rows(json))
            {
                sites.Add(new SupplySite(GuidValue(row, "siteId"), BusinessCentralOptions.RequiredString(row, "targetKey"), GuidValue(row, "scenarioId"), GuidValue(row, "itemId"), Value<int>(row, "locationIndex"), Value<decimal>(row, "positionX"), Value<decimal>(row, "positionZ")));
            }
            return sites.AsReadOnly();
        }

        /// <summary>
        /// Sums every row stored for the container and item pair, so rows of 3 and 4 give 7, and no
        /// rows give 0.
        /// </summary>
        public async Task<int> ReadQuantityAsync(Guid containerId, Guid itemId, CancellationToken cancellationToken)
        {
            JObject json = await GetAsync(inventoryPath + "inventory?$filter=containerId%20eq%20" + containerId.ToString("D") + "%20and%20entityId%20eq%20" + itemId.ToString("D"), cancellationToken).ConfigureAwait(false);
            int total = 0;
            foreach (JObject row in Rows(json))
            {
                int quantity = Value<int>(row, "quantity");
                // A negative row aborts the whole read rather than lowering the total.
                if (quantity < 0) throw new InvalidDataException("Negative authoritative inventory quantity.");
                // A sum past int.MaxValue throws OverflowException instead of wrapping.
                total = checked(total + quantity);
            }
            return total;
        }

        /// <summary>
        /// Returns null only on 404; any other failure throws from ReadResponseAsync.
        /// </summary>
        public async Task<ActionReceipt> FindReceiptAsync(Guid actorId, Guid commandId, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, simulationPath + "commands(" + commandId.ToString("D") + ")", null, cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                ActionReceipt receipt = Receipt(await ReadResponseAsync(response).ConfigureAwait(false));
                // A command id that exists under another actor is treated as an error, not as a
                // missing receipt.
                if (receipt.Request.ActorId != actorId) throw new InvalidOperationException("Command belongs to a different actor.");
                return receipt;
            }
        }

        public async Task<ActionReceipt> CommitAsync(PersistentAction action, CancellationToken cancellationToken)
        {
            ActionRequest request = action.Request;
            var body = new JObject
            {
                ["commandId"] = request.CommandId.ToString("D"), ["actorId"] = request.ActorId.ToString("D"),
                ["definitionVersion"] = request.DefinitionVersion, ["actionId"] = request.ActionId,
                ["expectedActorVersion"] = request.ExpectedActorVersion, ["kind"] = action.Operation.ToString(),
                ["siteId"] = action.SiteId.ToString("D"), ["itemId"] = action.ItemId.ToString("D"),
                ["amount"] = action.Amount, ["validationFailure"] = action.ValidationFailure
            };
            SupplyMovementJson.WriteCommand(body, action.MovementProof);
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, simulationPath + "commands", body, cancellationToken).ConfigureAwait(false))
            {
                // After a failed post other than 401 or 403, the command may already be stored
                // under this id, so the stored receipt is fetched and returned once it matches the
                // request.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden)
                {
                    ActionReceipt existing = await FindReceiptAsync(request.ActorId, request.CommandId, cancellationToken).ConfigureAwait(false);
                    if (existing != null) { RequireMatching(existing, request); return existing; }
                }
                // When no stored receipt exists, or the post succeeded, this parses the response;
                // on failure ReadResponseAsync throws here with the post's status and code.
                ActionReceipt receipt = Receipt(await ReadResponseAsync(response).ConfigureAwait(false));
                RequireMatching(receipt, request);
                return receipt;
            }
        }

        /// <summary>
        /// Creates fresh ids for the scenario, item, NPC and player, but returns only the NPC id
        /// and then the player id; the response body is discarded.
        /// </summary>
        public async Task<Guid[]> CreateTestScenarioAsync(
            SupplyDefinition definition, CancellationToken cancellationToken,
            bool requiresPhysicalArrival = false)
        {
            Guid scenarioId = Guid.NewGuid(), itemId = Guid.NewGuid(), npcId = Guid.NewGuid(), playerId = Guid.NewGuid();
            var rows = new JArray();
            foreach (SupplySiteDefinition site in definition.Sites)
                rows.Add(new JObject { ["targetId"] = site.TargetId, ["locationIndex"] = site.LocationIndex, ["positionX"] = site.PositionX, ["positionZ"] = site.PositionZ, ["initialAmount"] = site.InitialAmount });
            // The site list is sent as one compact JSON string in sitesJson rather than as a
            // nested array.
            await PostAsync(simulationPath + "testScenarios", new JObject {
                ["scenarioId"] = scenarioId.ToString("D"), ["npcId"] = npcId.ToString("D"), ["playerId"] = playerId.ToString("D"),
                ["itemId"] = itemId.ToString("D"), ["inventoryCapacity"] = definition.InventoryCapacity, ["sitesJson"] = rows.ToString(Formatting.None),
                ["requiresPhysicalArrival"] = requiresPhysicalArrival
            }, cancellationToken).ConfigureAwait(false);
            return new[] { npcId, playerId };
        }
        /// <summary>
        /// A successful response body is ignored; a failed one is read only so that
        /// ReadResponseAsync throws.
        /// </summary>
        public async Task CleanupTestScenarioAsync(Guid actorId, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, simulationPath + "actors(" + actorId.ToString("D") + ")/Microsoft.NAV.cleanupTestScenario", new JObject(), cancellationToken).ConfigureAwait(false))
                if (!response.IsSuccessStatusCode) await ReadResponseAsync(response).ConfigureAwait(false);
        }
        private async Task<JObject> GetAsync(string path, CancellationToken ct)
        {
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false))
                return await ReadResponseAsync(response).ConfigureAwait(false);
        }
        private async Task<JObject> PostAsync(string path, JObject body, CancellationToken ct)
        {
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false))
                return await ReadResponseAsync(response).ConfigureAwait(false);
        }
        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JObject body, CancellationToken ct)
        {
            return http.SendAsync(method, path, body, ct);
        }
        /// <summary>
        /// The body is read before the status check so that the error code can be taken from it;
        /// only an application/json body is searched for error.code, and any other failure is
        /// reported as http_failure.
        /// </summary>
        private static async Task<JObject> ReadResponseAsync(HttpResponseMessage response)
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string code = "http_failure";
                if (response.Content.Headers.ContentType?.MediaType == "application/json")
                    code = JObject.Parse(text)["error"]?.Value<string>("code") ?? code;
                throw new BusinessCentralApiException(response.StatusCode, code);
            }
            return JObject.Parse(text);
        }
        private static IEnumerable<JObject> Rows(JObject json)
        {
            // Paged results are rejected, so each collection read must fit in a single page.
            if (json["@odata.nextLink"] != null) throw new InvalidDataException("Supply fixture exceeds the supported collection page size.");
            JArray values = json["value"] as JArray;
            if (values == null) throw new InvalidDataException("Expected an OData collection.");
            foreach (JToken value in values)
                yield return value as JObject ?? throw new InvalidDataException("Invalid OData row.");
        }
        private static T Value<T>(JObject json, string key)
        {
            // Both an absent key and an explicit JSON null count as missing; conversion errors
            // from ToObject surface as they are.
            if (json[key] == null || json[key].Type == JTokenType.Null) throw new InvalidDataException("Missing authoritative field: " + key);
            return json[key].ToObject<T>();
        }
        /// <summary>
        /// An absent or blank value throws InvalidDataException; text that is not a GUID throws
        /// FormatException.
        /// </summary>
        private static Guid GuidValue(JObject json, string key) => Guid.Parse(BusinessCentralOptions.RequiredString(json, key));
        private static ActionReceipt Receipt(JObject json)
        {
            var request = new ActionRequest(GuidValue(json, "commandId"), GuidValue(json, "actorId"), BusinessCentralOptions.RequiredString(json, "definitionVersion"), BusinessCentralOptions.RequiredString(json, "actionId"), Value<long>(json, "expectedActorVersion"));
            return new ActionReceipt(request, Value<bool>(json, "succeeded"), BusinessCentralOptions.RequiredString(json, "reasonCode"), Value<long>(json, "actorVersion"), SupplyMovementJson.ReadCommand(json));
        }
        /// <summary>
        /// Matches decides whether the stored command equals the one being committed; any
        /// difference means the id was reused.
        /// </summary>
        private static void RequireMatching(ActionReceipt receipt, ActionRequest request)
        {
            if (!receipt.Request.Matches(request)) throw new InvalidOperationException("Command identifier collision.");
        }
        public void Dispose() => http.Dispose();
    }
}
