/*
 * Holds one comparison between an indexed property slot and either a constant value or a second
 * property slot, and lowers it into the expression representation.
 */
using System;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client.QuerySupport
{
    internal class CompareValuesExpression : QueryExpression
    {
        public ComparisonOperator   ComparisonOperator { get; private set; }
        public Comparands                     ComparisonOperands { get; private set; }
        public int                            PropertySlot { get; private set; }
        public int                            AltPropertySlot { get; private set; }
        public TypedIndexValue                TypedIndexValue { get; private set; }

        /// <summary>
        /// Property-to-value form; AltPropertySlot is set to -1 because no second slot is used.
        /// </summary>
        public CompareValuesExpression(ComparisonOperator comparisonOp, int propertySlot, TypedIndexValue indexValue)
        {
            ComparisonOperator = comparisonOp;
            ComparisonOperands = Comparands.PropertySpecWithQuerySpec;
            PropertySlot = propertySlot;
            TypedIndexValue = indexValue;
            AltPropertySlot = -1;
        }

        /// <summary>
        /// Property-to-property form; TypedIndexValue stays null because both operands are slots.
        /// </summary>
        public CompareValuesExpression(ComparisonOperator comparisonOp, int propertySlot1, int propertySlot2)
        {
            ComparisonOperator = comparisonOp;
            ComparisonOperands = Comparands.PropertySpecWithPropertySpec;
            PropertySlot = propertySlot1;
            AltPropertySlot = propertySlot2;
            TypedIndexValue = null;   
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            // The emitted sequence is the Compare opcode, the operator with its operand kind, the
            // first slot, and then the second operand, whose form depends on ComparisonOperands.
            queryRepresentation.Emit(OpCode.Compare);
            queryRepresentation.Emit(ComparisonOperator, ComparisonOperands);
            queryRepresentation.Emit(PropertySlot);
            switch (ComparisonOperands)
            {
                case Comparands.PropertySpecWithQuerySpec:
                    // The constant is not written inline: it is added to the shared index
                    // collection, and the value that Add returns is emitted in its place.
                    queryRepresentation.Emit(indexCollection.Add(TypedIndexValue));
                    break;
                case Comparands.PropertySpecWithPropertySpec:
                    queryRepresentation.Emit(AltPropertySlot);
                    break;
                default:
                    throw new NotSupportedException(string.Format("ComparisonOperands of type {0} are not supported.", ComparisonOperands));

            }
        }
    }
}
