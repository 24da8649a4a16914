/*
 * Comparison operand for a tag bitmap: it keeps the bitmap and a TypedIndexValue built from it at
 * construction, and reports itself as TagValues.
 */
namespace Sydavan.Client.QuerySupport
{
    internal class TagValuesOperand : SydavanOperand
    {
        public TagValuesOperand(SparseBitmap tagValues)
        {
            TagValues = tagValues;
            TypedIndexValue = new TypedIndexValue(tagValues);
        }

        public SparseBitmap TagValues { get; private set; }
        public TypedIndexValue TypedIndexValue { get; private set; }

        public override SydavanOperandType OperandType
        {
            get { return SydavanOperandType.TagValues; }
        }
    }
}
