/*
 * Disjunction of two filter nodes; it keeps the base PromoteHash methods, which return the node
 * itself, so a whole Or goes to the bytecode.
 */
namespace Sydavan.Client.QuerySupport
{
    internal class OrExpression : QueryExpression
    {
        internal QueryExpression LeftValue { get; private set; }
        internal QueryExpression RightValue { get; private set; }

        internal OrExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            LeftValue = leftValue;
            RightValue = rightValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            // Prefix order, as for And: the opcode, then the left and the right operand.
            queryRepresentation.Emit(OpCode.Or);
            // Left then right: the formatter reads the two subtrees back in this order.
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
        }
    }
}
