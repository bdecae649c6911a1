namespace GarriTor.SDP
{
    /// <summary>
    /// Base of the field classes: each one parses the text that follows its "x=" and writes the
    /// whole line back, ending in CR LF.
    /// </summary>
    public abstract class BaseField
    {
        public abstract bool Parse(string stringToParse);
    }
}
