/*
 * Describes a case-sensitive string contains test where each side is either an indexed property
 * slot or a query value, and lowers it into the expression representation. The constructor sorts
 * the two operands into one of three supported pairings and throws for anything else.
 * GenerateExpression then writes the operands in container-then-containee order, with each value
 * replaced by its position in the index collection.
 */
using System;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Note: This class is coded for speed at the expense of elegance
    /// </summary>
    internal class StringContainsExpression : QueryExpression
    {
        public int ContainerPropertySlot { get; private set; }
        public int ContaineePropertySlot { get; private set; }
        public TypedIndexValue ContainerIndexValue { get; private set; }
        public TypedIndexValue ContaineeIndexValue { get; private set; }
        public Comparands ComparisonOperands { get; private set; }

        public StringContainsExpression(SydavanOperand container, SydavanOperand containee)
        {
            // -1 marks a side that is not a property slot, and the index values stay null until
            // set, so the checks below can tell the two kinds apart.
            ContainerPropertySlot = ContaineePropertySlot = -1;
            if (container.OperandType == SydavanOperandType.QuerySpecValue)
            {
                // The OperandType tag decides which concrete operand class the value or slot is
                // read from.
                ContainerIndexValue = (container as QuerySpecOperand).TypedIndexValue;
            }
            else if (container.OperandType == SydavanOperandType.PropertySpecValue)
            {
                ContainerPropertySlot = (container as PropertySpecOperand).PropSpecIndex;
            }
            if (containee.OperandType == SydavanOperandType.QuerySpecValue)
            {
                ContaineeIndexValue = (containee as QuerySpecOperand).TypedIndexValue;
            }
            else if (containee.OperandType == SydavanOperandType.PropertySpecValue)
            {
                ContaineePropertySlot = (containee as PropertySpecOperand).PropSpecIndex;
            }

            // Example: a property at slot 3 containing the constant "ab" sets
            // ContainerPropertySlot to 3 and sets ContaineeIndexValue, giving
            // PropertySpecWithQuerySpec. Two constants, or an operand of any other type, reach the
            // throw.
            if (ContainerPropertySlot >= 0 && ContaineeIndexValue != null)
            {
                ComparisonOperands = Comparands.PropertySpecWithQuerySpec;
            }
            else if (ContainerPropertySlot >= 0 && ContaineePropertySlot >= 0)
            {
                ComparisonOperands = Comparands.PropertySpecWithPropertySpec;
            }
            else if (ContainerIndexValue != null && ContaineePropertySlot >= 0)
            {
                ComparisonOperands = Comparands.QuerySpecWithPropertySpec;
            }
            else
            {
                throw new NotSupportedException("StringContains must include at least one indexed property");
            }
        }
        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.StringContains);
            // The operator field is always CaseSensitive; only the operand pairing varies.
            queryRepresentation.Emit(ComparisonOperator.CaseSensitive, ComparisonOperands);
            switch (ComparisonOperands)
            {
                case Comparands.PropertySpecWithQuerySpec:
                    queryRepresentation.Emit(ContainerPropertySlot);
                    queryRepresentation.Emit(indexCollection.Add(ContaineeIndexValue));
                    break;
                case Comparands.PropertySpecWithPropertySpec:
                    queryRepresentation.Emit(ContainerPropertySlot);
                    queryRepresentation.Emit(ContaineePropertySlot);
                    break;
                case Comparands.QuerySpecWithPropertySpec:
                    // When the value is on the container side, the index returned by the
                    // collection is emitted first, which keeps container before containee in every
                    // case.
                    queryRepresentation.Emit(indexCollection.Add(ContainerIndexValue));
                    queryRepresentation.Emit(ContaineePropertySlot);
                    break;    
                //Note: the fourth case (QuerySpecWithQuerySpec) is not supported
                default:
                    throw new NotSupportedException(String.Format("StringContains with operands of type {0} are not supported.", ComparisonOperands.ToString()));
            }
        }
    }
}
