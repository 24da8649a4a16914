using System;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Represents an Equals relationship between two expressions
    /// </summary>
    internal class EqualsExpression : QueryExpression
    {
        /// <summary>
        /// Left side of the equals
        /// </summary>
        internal QueryExpression LeftValue { get; private set; }
        /// <summary>
        /// Right side of the equals
        /// </summary>
        internal QueryExpression RightValue { get; private set; }

        
        /// <summary>
        /// Creates and equals expression between two expressions
        /// </summary>
        /// <param name="leftValue">Left side of the equals</param>
        /// <param name="rightValue">Right side of the equals</param>
        internal EqualsExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            LeftValue = leftValue;
            RightValue = rightValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            // The opcode is followed by the left operand and then the right. The reader depends on
            // that prefix order.
            queryRepresentation.Emit(OpCode.Equals);
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
        }

    }
}
