/*
 * Pairs an identifier with a ParameterValue and formats both as one readable line.
 */
namespace EmberPlus.Core
{
    public class Parameter
    {
        public string Identifier { get; set; }
        public ParameterValue Value { get; set; }

        public override string ToString()
        {
            return "Id: "+ Identifier + " - Value: "+ Value.ToString();
        }
    }
}
