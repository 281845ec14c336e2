namespace EmberPlus.Core
{
    /// <summary>
    /// Type of a ParameterValue: which of LongValue and StringValue holds the value.
    /// </summary>
    public enum ParameterType
    {
        Unknown,
        LongInteger,
        String,
    }
}
