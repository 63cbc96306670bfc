namespace forever.Goap.Planning
{
    /// <summary>
    /// The member names are also the JSON vocabulary of the supply definition. Bool and Int are the
    /// short spellings of the same kinds.
    /// </summary>
    public enum FactKind
    {
        Boolean,
        Integer,
        Bool = Boolean,
        Int = Integer
    }

    /// <summary>
    /// Set replaces the fact's value; Increase (also spelled Add) adds the effect value, which may
    /// be negative.
    /// </summary>
    public enum EffectKind
    {
        Set,
        Increase,
        Add = Increase
    }

    /// <summary>
    /// Equal is the short spelling of EqualTo. Declared here so that it is not taken for
    /// System.Comparison&lt;T&gt;.
    /// </summary>
    public enum Comparison
    {
        EqualTo,
        AtLeast,
        AtMost,
        Equal = EqualTo
    }
}
