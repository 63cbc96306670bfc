/*
 * Holds one fact test (fact, comparison, integer) and one fact change (fact, effect kind,
 * integer). Each rejects a non-canonical fact identifier and any enum value that is not a declared
 * member, such as an arbitrary integer cast to the enum type.
 */
using System;

namespace forever.Goap.Planning
{
    public sealed class FactCondition
    {
        public FactCondition(string factId, Comparison comparison, int value)
        {
            FactId = FactDefinition.RequireId(factId);
            if (!Enum.IsDefined(typeof(Comparison), comparison))
                throw new ArgumentException("Unknown comparison.", nameof(comparison));
            Comparison = comparison;
            // Value is not checked against the fact's bounds here, because the condition does not
            // know which FactDefinition it refers to.
            Value = value;
        }

        public string FactId { get; }
        public Comparison Comparison { get; }
        public int Value { get; }
    }

    public sealed class FactEffect
    {
        public FactEffect(string factId, EffectKind kind, int value)
        {
            FactId = FactDefinition.RequireId(factId);
            if (!Enum.IsDefined(typeof(EffectKind), kind))
                throw new ArgumentException("Unknown effect kind.", nameof(kind));
            Kind = kind;
            Value = value;
        }

        public string FactId { get; }
        public EffectKind Kind { get; }
        public int Value { get; }
    }
}
