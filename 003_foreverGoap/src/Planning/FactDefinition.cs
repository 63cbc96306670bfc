/*
 * Declares a fact's identifier, kind and inclusive integer bounds, and provides the
 * canonical-identifier check that every other definition reuses.
 */
using System;

namespace forever.Goap.Planning
{
    public sealed class FactDefinition
    {
        public FactDefinition(string id, FactKind kind, int minimum, int maximum)
        {
            Id = RequireId(id);
            // A Boolean fact must have bounds exactly 0..1. Other kinds only need minimum <=
            // maximum, so a single-value range such as 5..5 is allowed.
            if (!Enum.IsDefined(typeof(FactKind), kind) || minimum > maximum ||
                kind == FactKind.Boolean && (minimum != 0 || maximum != 1))
                throw new ArgumentException("Invalid fact type or bounds.", nameof(kind));
            Kind = kind;
            Minimum = minimum;
            Maximum = maximum;
        }

        public string Id { get; }
        public FactKind Kind { get; }
        public int Minimum { get; }
        public int Maximum { get; }

        internal static string RequireId(string id)
        {
            // Rejects null, empty and whitespace-only ids and any id with leading or trailing
            // whitespace: "a b" passes, " a" throws.
            if (string.IsNullOrWhiteSpace(id) || id != id.Trim())
                throw new ArgumentException("A non-empty canonical identifier is required.", nameof(id));
            return id;
        }
    }
}
