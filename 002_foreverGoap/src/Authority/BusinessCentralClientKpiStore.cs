/*
 * Writes client KPI reports to a Business Central OData "clientKpis" collection and reads them
 * back per player. Every request goes through one BusinessCentralHttp built from the options and
 * the optional message handler, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority;

/// <summary>Business Central OData implementation.</summary>
public sealed class BusinessCentralClientKpiStore : IClientKpiStorage, IDisposable
{
	private readonly BusinessCentralHttp http;

	public BusinessCentralClientKpiStore(BusinessCentralOptions options, HttpMessageHandler? handler = null)
	{
		http = new BusinessCentralHttp(options, handler);
	}

	public async Task CreateAsync(ClientKpiReport report, CancellationToken ct)
	{
		using var response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "clientKpis",
			report.ToJson(), ct).ConfigureAwait(false);
		// A 409 Conflict response ends the call without error and without reading the body; every
		// other status is passed to ReadResponseAsync.
		if (response.StatusCode == System.Net.HttpStatusCode.Conflict) return;
		await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
	}

	public async Task<List<JObject>> ListAsync(string playerName, CancellationToken ct)
	{
		// Single quotes are doubled to escape an OData string literal before the whole filter is
		// URL-escaped, so the name O'Brien becomes 'O''Brien' inside the filter.
		var filter = Uri.EscapeDataString("playerName eq '" + playerName.Replace("'", "''") + "'");
		return await http.GetAllAsync(http.WorldPath + "clientKpis?$filter=" + filter, 200, ct).ConfigureAwait(false);
	}

	public void Dispose() => http.Dispose();
}
