/*
 * Negates a filter node: the Not opcode is emitted, then the operand's own bytecode right after
 * it, so the formatter reads exactly one subtree.
 */
namespace Sydavan.Client.QuerySupport
{
    internal class NotExpression : QueryExpression
    {
        internal QueryExpression Operand { get; private set; }

        internal NotExpression(QueryExpression operand)
        {
            Operand = operand;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.Not);
            Operand.GenerateExpression(queryRepresentation, indexCollection);
        }
    }
}
