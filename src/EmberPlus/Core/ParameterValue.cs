namespace EmberPlus.Core
{
    /// <summary>
    ///   Represents a parameter's value.
    /// </summary>
    public class ParameterValue
    {
        /// <summary>
        ///   Construct a <see cref="ParameterValue" /> of a specific type.
        /// </summary>
        /// <param name="type"> Parameter's type. </param>
        public ParameterValue(ParameterType type) => _type = type;

        /// <summary>
        ///   Compare two <see cref="ParameterValue" />s.
        /// </summary>
        /// <param name="other"> <see cref="ParameterValue" /> to compare with. </param>
        /// <returns>
        ///   <c>true</c> if the values are equal, <c>false</c> otherwise.
        /// </returns>
        public bool Equal(ParameterValue other)
        {
            // Values of different types never compare equal, and types other than LongInteger and
            // String also fall through as unequal.
            var equal = false;
            if (Type == other.Type)
            {
                switch (Type)
                {
                    case ParameterType.LongInteger:
                        // LongValue is only compared for LongInteger, so a stale StringValue on an
                        // integer parameter is ignored, and the reverse holds too.
                        equal = LongValue == other.LongValue;
                        break;
                case ParameterType.String:
                        // Uses string equality, so two null StringValues count as equal.
                        equal = StringValue == other.StringValue;
                        break;
                }
            }

            return equal;
        }

        /// <summary>
        ///   Parameter's type.
        /// </summary>
        public ParameterType Type => _type;

        /// <summary>
        ///   Parameter's value if type == Integer.
        /// </summary>
        public long LongValue { get; set; }

        /// <summary>
        ///   Parameter's value if type == String.
        /// </summary>
        public string StringValue { get; set; }

        private readonly ParameterType _type;

        public override string ToString()
        {
            // Any type other than LongInteger or String prints as an empty string.
            string _txt = string.Empty;
            switch (Type)
            {
                case ParameterType.LongInteger:
                    _txt =  "TypeLong - Value: "+ LongValue;
                    break;
                case ParameterType.String:
                    _txt = "TypeString - Value: " + StringValue;
                    break;
            }

            return _txt;
        }
    }
}
