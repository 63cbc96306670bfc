/*
 * Holds the data a catalogue validation produces: findings with a severity, code, subject and
 * message, counts of construction modules and reachable items, and a result recording steps, owned
 * items and blocked entries. The report derives validity and its error and warning views from the
 * single Issues list on each access, so adding to Issues is enough to change them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Goap;

namespace forever.Goap.Agents
{
    public enum DefinitionIssueSeverity { Error, Warning, Info }

    /// <summary>
    /// One load/validation finding.
    /// </summary>
    public sealed class DefinitionIssue
    {
        public DefinitionIssue(DefinitionIssueSeverity severity, string code, string subject, string message)
        {
            Severity = severity;
            Code = code;
            Subject = subject;
            Message = message;
        }
        public DefinitionIssueSeverity Severity { get; }
        public string Code { get; }
        public string Subject { get; }
        public string Message { get; }
        public override string ToString()
        {
            // Any severity other than Error, Info included, is labelled warning, e.g. "warning W1
            // axe: text".
            return (Severity == DefinitionIssueSeverity.Error ? "error" : "warning")
                + " " + Code + " " + Subject + ": " + Message;
        }
    }

    public sealed class HarvestSource
    {
        public string Species = "";
        public string Item = "";
        public int Quantity = 1;
        public IReadOnlyList<string> Tools = Array.Empty<string>();
    }

    public sealed class S0Result
    {
        /// <summary>
        /// Reached depends only on Blocked being empty; Steps and Owned do not affect it.
        /// </summary>
        public bool Reached => Blocked.Count == 0;
        public List<string> Steps = new List<string>();
        public HashSet<string> Owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys, like Owned entries, match regardless of case.
        /// </summary>
        public Dictionary<string, List<string>> Blocked = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Outcome of validating a definition set, together with its loaded catalogue.
    /// </summary>
    public sealed class CatalogValidationReport
    {
        public AgentCatalog Catalog;
        public List<DefinitionIssue> Issues = new List<DefinitionIssue>();
        public IEnumerable<DefinitionIssue> Errors => Issues.Where(i => i.Severity == DefinitionIssueSeverity.Error);
        public IEnumerable<DefinitionIssue> Warnings => Issues.Where(i => i.Severity == DefinitionIssueSeverity.Warning);
        public int ConstructionModules;
        public int ReachableItems;
        public int UnreachableItems;
        /// <summary>
        /// Only Error issues make the report invalid; warnings and Info findings leave it valid.
        /// </summary>
        public bool Valid => !Errors.Any();
        public S0Result S0 = new S0Result();
    }
}
