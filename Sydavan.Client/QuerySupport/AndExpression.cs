/*
 * Represents a logical and of two query sub-expressions and carries it through two lowering
 * passes. GenerateExpression writes it in prefix order into the expression representation. The two
 * promote methods let each side move parts of itself into a hash representation, then rebuild the
 * and from whatever remains. A side that returns null drops out, so the node collapses to the
 * other side, or to null when both sides are gone.
 */
namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Represents an And between two expressions
    /// </summary>
    internal class AndExpression : QueryExpression
    {
        /// <summary>
        /// Value on the left side of the && expression
        /// </summary>
        internal QueryExpression LeftValue { get; private set; }
        /// <summary>
        /// Value of the right side of the && expression
        /// </summary>
        internal QueryExpression RightValue { get; private set; }        

        /// <summary>
        /// Creates and expression to represent the left and the right being anded together
        /// </summary>
        /// <param name="leftValue"></param>
        /// <param name="rightValue"></param>
        internal AndExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            LeftValue = leftValue;
            RightValue = rightValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            // Prefix order: the And opcode comes first, then the complete left operand, then the
            // complete right operand, so a reader of the stream knows to consume two
            // sub-expressions after it.
            queryRepresentation.Emit(OpCode.And);
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
        }

        internal override QueryExpression PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            QueryExpression reducedLeft = LeftValue.PromoteHashMatchAllCompares(hashRepresentation, indexCollection);
            QueryExpression reducedRight = RightValue.PromoteHashMatchAllCompares(hashRepresentation, indexCollection);

            // A null side leaves nothing to test, so the other side stands alone; when both are
            // null, reducedRight is null and so is the result.
            if (reducedLeft == null)
            {
                return reducedRight;
            }
            else if (reducedRight == null)
            {
                return reducedLeft;
            }
            else if (reducedLeft == LeftValue && reducedRight == RightValue)
            {
                return this;
            }
            else
            {
                return new AndExpression(reducedLeft, reducedRight);
            }
        }

        internal override QueryExpression PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            QueryExpression reducedLeft = LeftValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection);
            // This sits between the two recursive calls, so the hash representation records a
            // match-all join after the left side's output and before the right side's.
            hashRepresentation.Emit(MatchOptions.MatchAll);
            QueryExpression reducedRight = RightValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection);

            if (reducedLeft == null)
            {
                return reducedRight;
            }
            else if (reducedRight == null)
            {
                return reducedLeft;
            }
            else if (reducedLeft == LeftValue && reducedRight == RightValue)
            {
                return this;
            }
            else
            {
                return new AndExpression(reducedLeft, reducedRight);
            }
        }

    }
}
