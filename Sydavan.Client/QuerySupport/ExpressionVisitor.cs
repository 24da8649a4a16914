/*
 * Walks a LINQ expression tree through one virtual Visit that sends each node to a method for its
 * kind, and those methods send each child back through Visit. A child counts as changed only when
 * the visit returns a different reference, and a node is rebuilt only then, with the same factory
 * and the same type, method and lifting data as before; an untouched subtree comes back as the
 * very same object. Lists of arguments, bindings and initializers are copied only from the first
 * changed element on. The base class holds no state. A derived visitor that overrides Visit, as
 * the nominator and subtree evaluator in PartialEvaluator do, therefore sees every child of every
 * node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Walks a LINQ expression tree node by node. Each Visit* method visits the children of its
    /// node and returns the node itself when no child changed, or a rebuilt node when one did, so
    /// a derived visitor only overrides the node kinds it cares about.
    /// </summary>
    /// <remarks>
    /// This is the classic visitor of the IQueryable provider walkthrough. It deliberately has the
    /// same name as System.Linq.Expressions.ExpressionVisitor: inside this namespace it takes
    /// precedence over the framework class, whose Visit is public and whose member visit is named
    /// VisitMember. Node types it does not know, such as blocks and assignments, throw
    /// NotSupportedException.
    /// </remarks>
    internal abstract class ExpressionVisitor
    {
        /// <summary>
        /// Holds no state; any fields a walk needs, such as the nominator's candidate set, belong
        /// to the derived visitor.
        /// </summary>
        protected ExpressionVisitor()
        {
        }

        /// <summary>
        /// Dispatches on the node type. Null is returned as null, so optional children such as the
        /// instance of a static call can be visited without a check.
        /// </summary>
        protected virtual Expression Visit(Expression exp)
        {
            if (exp == null)
            {
                return exp;
            }
            // Every Visit* method below reaches its children through this virtual Visit, so an
            // override of Visit intercepts each nested node and not only the root.
            switch (exp.NodeType)
            {
                // Each of these kinds is a UnaryExpression; a cast such as (object)x arrives as
                // Convert, and a lambda passed to a queryable operator arrives wrapped in Quote.
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.Not:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.ArrayLength:
                case ExpressionType.Quote:
                case ExpressionType.TypeAs:
                case ExpressionType.UnaryPlus:
                case ExpressionType.Decrement:
                case ExpressionType.Increment:
                case ExpressionType.IsTrue:
                case ExpressionType.IsFalse:
                case ExpressionType.OnesComplement:
                case ExpressionType.Unbox:
                    return VisitUnary((UnaryExpression)exp);
                // Each of these kinds is a BinaryExpression; ArrayIndex is the single-index array
                // read a[i], and Coalesce may carry a conversion lambda.
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Divide:
                case ExpressionType.Modulo:
                case ExpressionType.Power:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.Coalesce:
                case ExpressionType.ArrayIndex:
                case ExpressionType.RightShift:
                case ExpressionType.LeftShift:
                case ExpressionType.ExclusiveOr:
                    return VisitBinary((BinaryExpression)exp);
                // TypeEqual shares the TypeBinaryExpression class with TypeIs, so VisitTypeIs
                // checks NodeType to rebuild the right one.
                case ExpressionType.TypeIs:
                case ExpressionType.TypeEqual:
                    return VisitTypeIs((TypeBinaryExpression)exp);
                case ExpressionType.Conditional:
                    return VisitConditional((ConditionalExpression)exp);
                case ExpressionType.Constant:
                    return VisitConstant((ConstantExpression)exp);
                case ExpressionType.Parameter:
                    return VisitParameter((ParameterExpression)exp);
                case ExpressionType.MemberAccess:
                    return VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.Call:
                    return VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Lambda:
                    return VisitLambda((LambdaExpression)exp);
                case ExpressionType.New:
                    return VisitNew((NewExpression)exp);
                // Both array kinds share NewArrayExpression; VisitNewArray tells them apart by
                // NodeType.
                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    return VisitNewArray((NewArrayExpression)exp);
                case ExpressionType.Invoke:
                    return VisitInvocation((InvocationExpression)exp);
                case ExpressionType.MemberInit:
                    return VisitMemberInit((MemberInitExpression)exp);
                case ExpressionType.ListInit:
                    return VisitListInit((ListInitExpression)exp);
                // A derived visitor that must accept one of these other kinds has to handle it in
                // its own Visit before calling this one.
                default:
                    throw new NotSupportedException(string.Format("Unhandled expression type: '{0}'", exp.NodeType));
            }
        }

        /// <summary>
        /// Dispatches a member binding of an object initializer on its binding type.
        /// </summary>
        protected virtual MemberBinding VisitMemberBinding(MemberBinding binding)
        {
            // Bindings are not expressions, so they get their own dispatcher, reached only through
            // VisitBindingList.
            switch (binding.BindingType)
            {
                case MemberBindingType.Assignment:
                    return VisitMemberAssignment((MemberAssignment)binding);
                case MemberBindingType.MemberBinding:
                    return VisitMemberMemberBinding((MemberMemberBinding)binding);
                case MemberBindingType.ListBinding:
                    return VisitMemberListBinding((MemberListBinding)binding);
                default:
                    throw new NotSupportedException(string.Format("Unhandled binding type '{0}'", binding.BindingType));
            }
        }

        protected virtual ElementInit VisitElementInitializer(ElementInit initializer)
        {
            // Only the arguments are visited; the Add method is reused as it is.
            ReadOnlyCollection<Expression> arguments = VisitExpressionList(initializer.Arguments);
            if (arguments != initializer.Arguments)
            {
                return Expression.ElementInit(initializer.AddMethod, arguments);
            }
            return initializer;
        }

        /// <summary>
        /// Quote is a unary node too, so a quoted lambda is rebuilt here with its visited operand.
        /// </summary>
        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            Expression operand = Visit(u.Operand);
            if (operand != u.Operand)
            {
                // Passing the node's own Type and Method keeps a Convert to long converting to
                // long, and keeps any user-defined operator, after the operand is replaced.
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }
            return u;
        }

        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            // Conversion is null for most binary nodes; Visit returns null for null, so it
            // compares equal and never forces a rebuild.
            Expression left = Visit(b.Left);
            Expression right = Visit(b.Right);
            Expression conversion = Visit(b.Conversion);
            if (left != b.Left || right != b.Right || conversion != b.Conversion)
            {
                if (b.NodeType == ExpressionType.Coalesce && b.Conversion != null)
                {
                    // MakeBinary as called below has no conversion argument, so a coalesce with a
                    // conversion lambda is rebuilt through Coalesce; the visited conversion comes
                    // back typed as Expression and is cast back to a lambda.
                    return Expression.Coalesce(left, right, conversion as LambdaExpression);
                }
                else
                {
                    // IsLiftedToNull and Method are carried over, so a lifted comparison of two
                    // int? values still yields bool? rather than bool, and a user-defined operator
                    // is kept.
                    return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
                }
            }
            return b;
        }

        protected virtual Expression VisitTypeIs(TypeBinaryExpression b)
        {
            Expression expr = Visit(b.Expression);
            if (expr != b.Expression)
            {
                // Without this branch a rebuilt TypeEqual would become a TypeIs, which also
                // accepts derived types.
                if (b.NodeType == ExpressionType.TypeEqual)
                {
                    return Expression.TypeEqual(expr, b.TypeOperand);
                }
                return Expression.TypeIs(expr, b.TypeOperand);
            }
            return b;
        }

        /// <summary>
        /// A constant is a leaf with nothing to visit; derived visitors override this to inspect or
        /// replace constants.
        /// </summary>
        protected virtual Expression VisitConstant(ConstantExpression c)
        {
            return c;
        }

        protected virtual Expression VisitConditional(ConditionalExpression c)
        {
            Expression test = Visit(c.Test);
            Expression ifTrue = Visit(c.IfTrue);
            Expression ifFalse = Visit(c.IfFalse);
            if (test != c.Test || ifTrue != c.IfTrue || ifFalse != c.IfFalse)
            {
                // The node's own type is passed on, so a conditional whose branches were rebuilt
                // keeps the type it had.
                return Expression.Condition(test, ifTrue, ifFalse, c.Type);
            }
            return c;
        }

        /// <summary>
        /// Parameters are leaves too, and VisitLambda never passes a lambda's parameter list
        /// through here.
        /// </summary>
        protected virtual Expression VisitParameter(ParameterExpression p)
        {
            return p;
        }

        /// <summary>
        /// The instance of a static member is null and stays null.
        /// </summary>
        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            Expression exp = Visit(m.Expression);
            if (exp != m.Expression)
            {
                // MakeMemberAccess takes the FieldInfo or PropertyInfo as it is, so fields and
                // properties are rebuilt the same way.
                return Expression.MakeMemberAccess(exp, m.Member);
            }
            return m;
        }

        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            Expression obj = Visit(m.Object);
            IEnumerable<Expression> args = VisitExpressionList(m.Arguments);
            // The reference test on args is reliable because VisitExpressionList returns the
            // original collection whenever no argument changed.
            if (obj != m.Object || args != m.Arguments)
            {
                // The same MethodInfo is reused, so a closed generic method such as Where<T> keeps
                // its type arguments.
                return Expression.Call(obj, m.Method, args);
            }
            return m;
        }

        /// <summary>
        /// Returns the original collection when no element changed; otherwise a new collection
        /// that holds the unchanged elements and the rebuilt ones in their places.
        /// </summary>
        protected virtual ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            // The list stays null until the first changed element. Example with three elements
            // where only the second changes: at i = 1 the list is created with capacity 3,
            // original[0] is copied in and the new second element added; at i = 2 the third is
            // added as visited, giving [original0, new1, visited2].
            List<Expression> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                Expression p = Visit(original[i]);
                if (list != null)
                {
                    list.Add(p);
                }
                else if (p != original[i])
                {
                    list = new List<Expression>(n);
                    for (int j = 0; j < i; j++)
                    {
                        list.Add(original[j]);
                    }
                    list.Add(p);
                }
            }
            if (list != null)
            {
                // The caller detects the change by comparing this wrapper's reference with the
                // original collection.
                return list.AsReadOnly();
            }
            return original;
        }

        protected virtual MemberAssignment VisitMemberAssignment(MemberAssignment assignment)
        {
            Expression e = Visit(assignment.Expression);
            if (e != assignment.Expression)
            {
                // The same member is bound again with the new value expression.
                return Expression.Bind(assignment.Member, e);
            }
            return assignment;
        }

        protected virtual MemberMemberBinding VisitMemberMemberBinding(MemberMemberBinding binding)
        {
            // A member-member binding is a nested initializer such as new A { B = { C = 1 } };
            // only its inner bindings are visited.
            IEnumerable<MemberBinding> bindings = VisitBindingList(binding.Bindings);
            if (bindings != binding.Bindings)
            {
                return Expression.MemberBind(binding.Member, bindings);
            }
            return binding;
        }

        protected virtual MemberListBinding VisitMemberListBinding(MemberListBinding binding)
        {
            // A list binding is a collection initializer on a member, such as new A { Items = { x,
            // y } }.
            IEnumerable<ElementInit> initializers = VisitElementInitializerList(binding.Initializers);
            if (initializers != binding.Initializers)
            {
                return Expression.ListBind(binding.Member, initializers);
            }
            return binding;
        }

        /// <summary>
        /// Returns the original collection when no binding changed.
        /// </summary>
        protected virtual IEnumerable<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
        {
            // Same copy-from-first-change scheme as VisitExpressionList, but the plain list is
            // returned, since callers only compare references and pass it to a factory.
            List<MemberBinding> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                MemberBinding b = VisitMemberBinding(original[i]);
                if (list != null)
                {
                    list.Add(b);
                }
                else if (b != original[i])
                {
                    list = new List<MemberBinding>(n);
                    for (int j = 0; j < i; j++)
                    {
                        list.Add(original[j]);
                    }
                    list.Add(b);
                }
            }
            if (list != null)
            {
                return list;
            }
            return original;
        }

        /// <summary>
        /// Returns the original collection when no initializer changed.
        /// </summary>
        protected virtual IEnumerable<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
        {
            // Same scheme again, for the initializers of a collection initializer.
            List<ElementInit> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                ElementInit init = VisitElementInitializer(original[i]);
                if (list != null)
                {
                    list.Add(init);
                }
                else if (init != original[i])
                {
                    list = new List<ElementInit>(n);
                    for (int j = 0; j < i; j++)
                    {
                        list.Add(original[j]);
                    }
                    list.Add(init);
                }
            }
            if (list != null)
            {
                return list;
            }
            return original;
        }

        /// <summary>
        /// Only the body is visited. The parameters are kept, and the rebuilt lambda keeps the
        /// delegate type of the original.
        /// </summary>
        protected virtual Expression VisitLambda(LambdaExpression lambda)
        {
            // Because parameters are never visited, a derived visitor that replaces a parameter
            // must also override this method, or the body and the parameter list would disagree.
            Expression body = Visit(lambda.Body);
            if (body != lambda.Body)
            {
                return Expression.Lambda(lambda.Type, body, lambda.Parameters);
            }
            return lambda;
        }

        /// <summary>
        /// A NewExpression for a value type's default constructor has no constructor and no
        /// arguments, so it is never rebuilt.
        /// </summary>
        protected virtual NewExpression VisitNew(NewExpression nex)
        {
            // Only the arguments are visited; the constructor is reused.
            IEnumerable<Expression> args = VisitExpressionList(nex.Arguments);
            if (args != nex.Arguments)
            {
                // Members is set for anonymous types such as new { a, b }; passing it on keeps
                // each argument mapped to its property.
                if (nex.Members != null)
                {
                    return Expression.New(nex.Constructor, args, nex.Members);
                }
                else
                {
                    return Expression.New(nex.Constructor, args);
                }
            }
            return nex;
        }

        /// <summary>
        /// The NewExpression of an initializer is visited through VisitNew, not Visit, because it
        /// must stay a NewExpression.
        /// </summary>
        protected virtual Expression VisitMemberInit(MemberInitExpression init)
        {
            NewExpression n = VisitNew(init.NewExpression);
            IEnumerable<MemberBinding> bindings = VisitBindingList(init.Bindings);
            if (n != init.NewExpression || bindings != init.Bindings)
            {
                return Expression.MemberInit(n, bindings);
            }
            return init;
        }

        protected virtual Expression VisitListInit(ListInitExpression init)
        {
            // As in VisitMemberInit, the NewExpression goes through VisitNew so it stays a
            // NewExpression.
            NewExpression n = VisitNew(init.NewExpression);
            IEnumerable<ElementInit> initializers = VisitElementInitializerList(init.Initializers);
            if (n != init.NewExpression || initializers != init.Initializers)
            {
                return Expression.ListInit(n, initializers);
            }
            return init;
        }

        protected virtual Expression VisitNewArray(NewArrayExpression na)
        {
            // Expressions holds the element values for NewArrayInit and the dimension lengths for
            // NewArrayBounds.
            IEnumerable<Expression> exprs = VisitExpressionList(na.Expressions);
            if (exprs != na.Expressions)
            {
                if (na.NodeType == ExpressionType.NewArrayInit)
                {
                    // na.Type is the array type, so its element type is taken; for new int[] { a,
                    // b } that is int. For NewArrayBounds two lengths rebuild an int[,].
                    return Expression.NewArrayInit(na.Type.GetElementType(), exprs);
                }
                else
                {
                    return Expression.NewArrayBounds(na.Type.GetElementType(), exprs);
                }
            }
            return na;
        }

        protected virtual Expression VisitInvocation(InvocationExpression iv)
        {
            // The arguments are visited before the invoked expression, the reverse of how they
            // appear in the source, so a derived visitor that records visit order sees them in
            // this order.
            IEnumerable<Expression> args = VisitExpressionList(iv.Arguments);
            Expression expr = Visit(iv.Expression);
            if (args != iv.Arguments || expr != iv.Expression)
            {
                // The result type is taken from the invoked delegate type, so it matches the
                // original when that type is unchanged.
                return Expression.Invoke(expr, args);
            }
            return iv;
        }
    }
}
