using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Folds every part of a query expression that can be computed on the client before
    /// translation (captured variables, captured delegates, array and object construction, casts
    /// of constants, calls on constants) into a ConstantExpression, so the translator only sees
    /// constants, parameters and the query operators themselves.
    /// </summary>
    /// <remarks>
    /// A subtree is folded when it contains none of the following, which are never folded:
    /// a ParameterExpression, a lambda (its body is still searched for foldable parts), a quote,
    /// and a constant holding an IQueryable. The last rule keeps the query root constant at the
    /// bottom of the operator chain and keeps the query operators themselves unevaluated.
    /// </remarks>
    internal static class PartialEvaluator
    {
        /// <summary>
        /// Returns the expression with every independent subtree replaced by its value. The input
        /// tree is not changed; unchanged parts of it are shared with the result.
        /// </summary>
        public static Expression Eval(Expression expression)
        {
            if (expression == null)
            {
                return null;
            }
            HashSet<Expression> candidates = new Nominator().Nominate(expression);
            return new SubtreeEvaluator(candidates).Eval(expression);
        }

        /// <summary>
        /// Decides whether a node may be part of a folded subtree. A node refused here also keeps
        /// every node above it from being folded.
        /// </summary>
        private static bool CanBeEvaluatedLocally(Expression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.Parameter:
                case ExpressionType.Lambda:
                case ExpressionType.Quote:
                    return false;
                case ExpressionType.Constant:
                    // The query root, QueryFilter<T>, and any other queryable constant must reach
                    // the translator as they are.
                    return !(((ConstantExpression)expression).Value is IQueryable);
            }
            // A void expression has no value to hold in a constant.
            return expression.Type != typeof(void);
        }

        /// <summary>
        /// First pass: walks the tree bottom-up and collects the largest subtrees that can be
        /// evaluated on their own. A node is a candidate when all its children are and it passes
        /// CanBeEvaluatedLocally; its candidate children are then covered by it.
        /// </summary>
        private class Nominator : ExpressionVisitor
        {
            private HashSet<Expression> candidates;
            private bool cannotBeEvaluated;

            internal HashSet<Expression> Nominate(Expression expression)
            {
                candidates = new HashSet<Expression>();
                cannotBeEvaluated = false;
                Visit(expression);
                return candidates;
            }

            protected override Expression Visit(Expression expression)
            {
                if (expression != null)
                {
                    // The flag is per subtree: it is cleared for this node's children and then
                    // merged back into the flag of the node's siblings seen so far.
                    bool saveCannotBeEvaluated = cannotBeEvaluated;
                    cannotBeEvaluated = false;
                    base.Visit(expression);
                    if (!cannotBeEvaluated)
                    {
                        if (CanBeEvaluatedLocally(expression))
                        {
                            candidates.Add(expression);
                        }
                        else
                        {
                            cannotBeEvaluated = true;
                        }
                    }
                    cannotBeEvaluated |= saveCannotBeEvaluated;
                }
                return expression;
            }
        }

        /// <summary>
        /// Second pass: walks the tree top-down and replaces the first candidate met on each path
        /// by a constant holding its value. Nodes above it are rebuilt by the base visitor.
        /// </summary>
        private class SubtreeEvaluator : ExpressionVisitor
        {
            private readonly HashSet<Expression> candidates;

            internal SubtreeEvaluator(HashSet<Expression> candidates)
            {
                this.candidates = candidates;
            }

            internal Expression Eval(Expression exp)
            {
                return Visit(exp);
            }

            protected override Expression Visit(Expression exp)
            {
                if (exp == null)
                {
                    return null;
                }
                if (candidates.Contains(exp))
                {
                    return Evaluate(exp);
                }
                return base.Visit(exp);
            }

            /// <summary>
            /// The constant keeps the static type of the folded node, so the rebuilt parents have
            /// the same types as before. Exceptions thrown while evaluating reach the caller
            /// unwrapped.
            /// </summary>
            private static Expression Evaluate(Expression e)
            {
                if (e.NodeType == ExpressionType.Constant)
                {
                    return e;
                }

                object value;
                MemberExpression member = e as MemberExpression;
                FieldInfo field = member == null ? null : member.Member as FieldInfo;
                ConstantExpression target = member == null ? null : member.Expression as ConstantExpression;
                if (field != null && (field.IsStatic || (target != null && target.Value != null)))
                {
                    // A captured variable is a field of the compiler's closure object, which is
                    // itself a constant: reading the field directly avoids compiling a lambda.
                    value = field.GetValue(field.IsStatic ? null : target.Value);
                }
                else
                {
                    Expression body = e.Type.IsValueType ? Expression.Convert(e, typeof(object)) : e;
                    Func<object> fn = Expression.Lambda<Func<object>>(body).Compile();
                    value = fn();
                }

                // A captured query built by this provider is replaced by its own expression tree,
                // so the translator sees its operators and its root constant instead of an opaque
                // queryable value.
                IQueryable query = value as IQueryable;
                if (query != null && query.Provider is QueryProviderBase && query.Expression != null)
                {
                    return PartialEvaluator.Eval(query.Expression);
                }
                return Expression.Constant(value, e.Type);
            }
        }
    }
}
