using System;
using System.Collections.Generic;

namespace forever.Goap.Agents
{
    // The JSON catalog parser and the production-graph gate are the catalog issue's work (issue 7,
    // with the catalog data). Until it lands they refuse to run; a catalog can be built in code.
    public sealed partial class AgentCatalog
    {
        public static AgentCatalog Parse(IReadOnlyDictionary<string, string> files) =>
            throw new NotSupportedException("The JSON catalog parser lands with the catalog issue.");
    }

    public static partial class AgentCatalogValidator
    {
        static void CheckProductionGraph(AgentCatalog catalog, List<HarvestSource> harvest, CatalogValidationReport report) =>
            throw new NotSupportedException("The production-graph gate lands with the catalog issue.");
    }
}
