namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// One side of a comparison the translator builds: a literal, an indexed property, or tags.
    /// </summary>
    internal abstract class SydavanOperand
    {
        public abstract SydavanOperandType OperandType { get; }
    }
}
