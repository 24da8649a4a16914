/*
 * Comparison operand holding a literal as a TypedIndexValue, set once at construction and reported
 * as a QuerySpecValue.
 */
namespace Sydavan.Client.QuerySupport
{
    internal class QuerySpecOperand : SydavanOperand
    {
        public QuerySpecOperand(TypedIndexValue typedIndexValue)
        {
            TypedIndexValue = typedIndexValue;
        }

        public TypedIndexValue TypedIndexValue { get; private set; }

        public override SydavanOperandType OperandType
        {
            get { return SydavanOperandType.QuerySpecValue; }
        }
    }
}
