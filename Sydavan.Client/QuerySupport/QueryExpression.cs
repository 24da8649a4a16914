using System.Text;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// A node of a query filter. A filter crosses to the grid as its wire form: the hash
    /// clauses, the prefix bytecode, and the query-spec values both of them index.
    /// </summary>
    internal abstract class QueryExpression : IFilter
    {
        internal abstract void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection);

        /// <summary>
        /// Adds this node's hashable equality terms to an all-match clause. The node that still
        /// has to be evaluated comes back, or null when the clause holds all of it.
        /// </summary>
        internal virtual QueryExpression PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            return this;
        }

        internal virtual QueryExpression PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            return this;
        }

        /// <summary>
        /// Builds the wire form: the hash clauses first, then the bytecode of what they leave.
        /// </summary>
        internal void GetWireForm(out byte[] hashBytes, out byte[] expressionBytes, out QuerySpecCollection querySpec)
        {
            HashQueryRepresentation hashRepresentation;
            ExpressionQueryRepresentation expressionRepresentation;
            BuildRepresentations(out hashRepresentation, out expressionRepresentation, out querySpec);
            hashBytes = hashRepresentation.GetBytes();
            expressionBytes = expressionRepresentation.GetBytes();
        }

        /// <summary>
        /// A readable dump of the wire form, with property and type names from the manager.
        /// </summary>
        internal string ToString(IndexedPropertiesManager propertiesManager)
        {
            HashQueryRepresentation hashRepresentation;
            ExpressionQueryRepresentation expressionRepresentation;
            QuerySpecCollection querySpec;
            BuildRepresentations(out hashRepresentation, out expressionRepresentation, out querySpec);
            hashRepresentation.GetBytes();
            StringBuilder text = new StringBuilder();
            text.Append(hashRepresentation.ToString(propertiesManager, querySpec));
            text.Append(expressionRepresentation.ToString(propertiesManager, querySpec));
            return text.ToString();
        }

        private void BuildRepresentations(out HashQueryRepresentation hashRepresentation,
            out ExpressionQueryRepresentation expressionRepresentation, out QuerySpecCollection querySpec)
        {
            querySpec = new QuerySpecCollection();
            hashRepresentation = new HashQueryRepresentation();
            hashRepresentation.Emit(MatchOptions.MatchAll);
            QueryExpression remaining = PromoteHashMatchAllCompares(hashRepresentation, querySpec);
            expressionRepresentation = new ExpressionQueryRepresentation();
            if (remaining != null)
            {
                remaining.GenerateExpression(expressionRepresentation, querySpec);
            }
        }
    }
}
