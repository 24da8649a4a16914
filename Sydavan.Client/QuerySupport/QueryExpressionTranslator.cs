/*
 * Translates a LINQ expression tree over objects of type T into a server-side filter tree of
 * QueryExpression nodes, and builds a compiled delegate for whatever must run on the client after
 * the server returns. Translate resets the per-query state, visits the tree, then ANDs the
 * gathered filter with a check on T's type signature. VisitMethodCall walks the operator chain
 * from the innermost source outward. Where and Count feed the filter until a Count, Invoke or
 * client-side operator is seen; later operators are appended to the client-side expression
 * instead. Predicates and operands are built in the shared fields sydavanQueryExpression and
 * sydavanQueryOperand, which VisitPredicate and VisitValue save and restore around each sub-visit,
 * while effectiveType decides which type's index member names resolve against.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Sydavan.Client.QuerySupport
{

    /// <summary>
    /// Translates Linq queries into <see cref="QueryExpression"/> AST, and 
    /// populates a <see cref="TranslatorResult"/> object with query and
    /// any client-side-only execution parts.
    /// </summary>
    class QueryExpressionTranslator<T> : ExpressionVisitor
    {
        /// <summary>
        /// Cache for the generic Queryable.AsQueryable method definition, filled on first use by
        /// AsQueryableMethodInfo.
        /// </summary>
        static MethodInfo _asQueryableMethodInfo;

        /// <summary>
        /// The named cache is kept for VisitConstant, which maps constant string tag collections to
        /// bits through its TagDictionary.
        /// </summary>
        internal QueryExpressionTranslator(NamedCache namedCache)
        {
            this.namedCache = namedCache;
        }

        /// <summary>
        /// Clears the per-query fields so the same translator can be reused for another expression.
        /// effectiveType and expressionStack are not touched here: VisitPredicate clears the
        /// former, and Visit pops every node it pushes, so the stack is empty again after each
        /// translation even when one fails.
        /// </summary>
        void Reset() 
        {
            translatorResult = new TranslatorResult();
            linqExpression = null;
            sydavanQueryExpression = null;
            sydavanQueryOperand = null;
            whereClauseExpression = null;
            postQueryTransformsExpression = null;
            postQueryTransformsParameter = null;
            isProcessingClientSideWork = false;
            finishedProcessingServerSideWork = false;
        }

        /// <summary>
        /// Returns a new TranslatorResult on each call; the Process methods write their parts into
        /// it during the visit.
        /// </summary>
        internal TranslatorResult Translate(Expression expression)
        {
            // Reset must come first; otherwise a Where from an earlier query would be ANDed into
            // this one through sydavanQueryExpression.
            Reset();
            // The manager's entry for T itself holds the slot and signature used for the type
            // check below; a null entry means T has no index information, so nothing can be
            // filtered.
            IndexedPropertiesManager mgr = IndexedPropertiesManager.GetManager(typeof(T));
            IIndexedPropertyInfo typeIndexInfo = mgr[typeof(T)];
            typeIndexInfo = mgr[typeof(T)];
            if (typeIndexInfo == null)
            {
                throw new NotSupportedException(string.Format("Type {0} is not annotated with the SydavanIndex attribute and has no annotated properties.", typeof(T).FullName));
            }

            // The raw input is kept, while the visitor runs over the tree returned by
            // PartialEvaluator.Eval.
            linqExpression = expression;
            Visit(PartialEvaluator.Eval(expression));

            CompareValuesExpression typeCheckExpression;
            // The filter is restricted to objects of type T by matching T's type signature in its
            // property slot, through the hash table when the type entry is hashed.
            if (typeIndexInfo.IsHashed)
            {
                typeCheckExpression = new HashableCompareExpression(typeIndexInfo.PropertySlot, typeIndexInfo.TypeSignature, typeIndexInfo.HashtableNumber);
            }
            else
                typeCheckExpression = new CompareValuesExpression(ComparisonOperator.Equal, typeIndexInfo.PropertySlot, typeIndexInfo.TypeSignature);

            // With no Where the filter is just the type check; for Where(x => x.A == 1) it becomes
            // And(type check, A == 1).
            if (sydavanQueryExpression == null)
            {
                translatorResult.Filter = typeCheckExpression;
            }
            else
            {
                translatorResult.Filter = new AndExpression(typeCheckExpression, sydavanQueryExpression);
            }

            // The client-side parameter and body are set during the visit, for example by Count
            // (long to int), by Invoke (its result) or by a QueryFilter root constant (keys to
            // objects), and are compiled once here.
            translatorResult.ClientSideTransforms = 
                Expression.Lambda(postQueryTransformsExpression, postQueryTransformsParameter)
                .Compile();

            return translatorResult;
        }

        /// <summary>
        /// Queryable operators wrap their lambda arguments in Quote nodes; the loop removes any
        /// number of them to reach the LambdaExpression underneath.
        /// </summary>
        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        /// <summary>
        /// Each node is pushed before dispatch and popped in finally, so the stack mirrors the path
        /// from the root to the node being visited, even when a NotSupportedException unwinds the
        /// visit.
        /// </summary>
        protected override Expression Visit(Expression exp)
        {
            expressionStack.Push(exp);
            try
            {
                return base.Visit(exp);
            }
            finally
            {
                expressionStack.Pop();
            }
        }

        /// <summary>
        /// A Stack enumerates from its top, so Skip(1).First() is the node that was being visited
        /// when the current one was pushed. While an Invoke call is visited as the source of a
        /// Merge, this returns the Merge call.
        /// </summary>
        protected Expression GetParentExpression()
        {
            if (expressionStack.Count < 2)
            {
                return null;
            }
            else
            {
                return expressionStack.Skip(1).First();
            }
        }


        /// <summary>
        /// Dispatches by declaring type. For Queryable and QueryableExtensions the source argument
        /// is visited before the call itself is handled, so in q.Where(a).Select(s) the Where is
        /// processed before the Select, in execution order.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            if (m.Method.DeclaringType == typeof(System.Linq.Queryable))
            {
                // A Queryable method with no arguments has no source to recurse into.
                if (m.Arguments.Count == 0)
                {
                    return ThrowNotSupported(m);
                }
                Visit(m.Arguments[0]);
                // Where and Count reach the server filter only while no client-side operator,
                // Count or Invoke has been seen; a Where after a Select is instead appended to the
                // client-side expression below.
                if (!finishedProcessingServerSideWork 
                    && !isProcessingClientSideWork
                    && m.Method.Name == "Where")
                {
                    return ProcessWhereClause(m);
                }
                if (!finishedProcessingServerSideWork
                    && !isProcessingClientSideWork
                    && m.Method.Name == "Count")
                {
                    return ProcessCountClause(m);
                }
                // Everything else from Queryable, such as Select, First or OrderBy, and any Where
                // or Count arriving too late, runs on the client.
                return ProcessAsClientSideExtensions(m);
            }
            // Tag calls are not recursed into here; ProcessTagExtensions visits their arguments
            // itself.
            if (m.Method.DeclaringType == typeof(TagExtensions))
            {
                return ProcessTagExtensions(m);
            }
            if (m.Method.DeclaringType == typeof(QueryableExtensions))
            {
                // Visiting the source first means an Invoke is already recorded by the time its
                // enclosing Merge is handled.
                Visit(m.Arguments[0]);
                if (m.Method.Name == "Invoke")
                {
                    return ProcessInvokeExtension(m);
                }
                if (m.Method.Name == "Merge")
                {
                    return ProcessMergeExtension(m);
                }
                if (m.Method.Name == "InvokeFilter")
                {
                    return ProcessFilterInGridExtension(m);
                }
                return ThrowNotSupported(m);
            }

            else if (m.Method.Name == "Contains")
            {
                return ProcessContainsMethod(m);
            }
            else
            {
                return ThrowNotSupported(m);
            }
        }



        #region Query processing

        /// <summary>
        /// Saves the enclosing lambda because whereClauseExpression feeds error messages during
        /// nested visits, and restores it at the end. Consecutive Where calls are ANDed: in
        /// q.Where(a).Where(b) the inner Where runs first and leaves A, then this call produces
        /// And(A, B).
        /// </summary>
        private Expression ProcessWhereClause(MethodCallExpression m)
        {          
            var previousLambda = this.whereClauseExpression;
            var lambda =(LambdaExpression)StripQuotes(m.Arguments[1]);
            this.whereClauseExpression = lambda;
            var previousQueryExpression = sydavanQueryExpression;

            QueryExpression whereClauseExpression;
            // A constant body such as c => true cannot go through VisitPredicate, which rejects
            // constants.
            if (lambda.Body.NodeType == ExpressionType.Constant)
            {
                whereClauseExpression = GetConstantWhereExpression(lambda);
            }
            else
                whereClauseExpression = VisitPredicate(lambda.Body);

            // For c => true the new part is null; when it is the first Where,
            // sydavanQueryExpression stays null and Translate keeps only the type check.
            if (previousQueryExpression != null)
            {
                sydavanQueryExpression = new AndExpression(
                    previousQueryExpression,
                    whereClauseExpression);
            }
            else
                sydavanQueryExpression = whereClauseExpression;
            this.whereClauseExpression = previousLambda;

            return m;
        }

        /// <summary>
        /// Count(predicate) has two arguments and its predicate is handled as a Where before
        /// counting; Count() has only the source.
        /// </summary>
        private Expression ProcessCountClause(MethodCallExpression m)
        {
            if (m.Arguments.Count == 2)
                ProcessWhereClause(m);

            // After Count, no further Where or Count is sent to the server, and the result is
            // flagged as a count.
            translatorResult.IsCount = true;
            finishedProcessingServerSideWork = true;
            // The client-side delegate takes the count as a long and returns it cast to int, the
            // type Queryable.Count returns; it replaces any transform set earlier, such as by a
            // QueryFilter root constant.
            Expression<Func<long, int>> longToInt = (longCount) => (int)longCount;
            postQueryTransformsParameter = longToInt.Parameters[0];
            postQueryTransformsExpression = longToInt.Body;
            return m;
        }

        /// <summary>
        /// If we're in this method we already know this is a trivial lambda, e.g. c => true, c => false
        /// </summary>
        private static QueryExpression GetConstantWhereExpression(LambdaExpression lambda)
        {
            QueryExpression retval;
            var constant = (ConstantExpression)lambda.Body;
            // The body is known to be constant, and a Where lambda returns bool, so the value is
            // unboxed as bool.
            var value = (bool)constant.Value;
            // true adds no condition, so null is returned and callers fall back to the type check
            // alone.
            if (value)
            {
                retval = null; // match everything
            }
            else
            {
                // false yields Not(type check); Translate then builds And(type check, Not(type
                // check)), which no object can satisfy.
                var mgr = IndexedPropertiesManager.GetManager(typeof(T));
                var typeIndexInfo = mgr[typeof(T)];
                retval = new NotExpression(new CompareValuesExpression(
                    ComparisonOperator.Equal,
                    typeIndexInfo.PropertySlot,
                    typeIndexInfo.TypeSignature));
            }
            return retval;
        }

        /// <summary>
        /// Pushed logic from ProcessClientSideExtensions into here to support
        /// EditableList scenarios where EL initial fetch uses Where() clause.
        /// This means Where acts in the Select/Include real of LINQ to NC.
        /// </summary>
        private Expression ProcessAsClientSideExtensions(MethodCallExpression m)
        {
            // The switch runs once, on the first client-side operator, and from then on every
            // later call is chained onto the client expression.
            if (!isProcessingClientSideWork)
            {
                // An identity Select such as x => x is dropped without switching, so a Where after
                // it can still go to the server.
                if (IsNopSelect(m))
                    return m;

                isProcessingClientSideWork = true;
                // Queryable operators need an IQueryable source, so when GetElementType reports an
                // element type different from the expression's own type, as for the IEnumerable<T>
                // built from a QueryFilter root, the expression is wrapped in AsQueryable of that
                // element type.
                var currentType = TypeHelper.GetElementType(postQueryTransformsExpression.Type);
                if (currentType != postQueryTransformsExpression.Type)
                {
                    postQueryTransformsExpression = Expression.Call(
                        null, AsQueryableMethodInfo.MakeGenericMethod(currentType), new Expression[] { postQueryTransformsExpression });
                }
            }
            // The original call is rebuilt with its source replaced by the accumulated client
            // expression, so Select(s) followed by First() yields First(Select(AsQueryable(keys to
            // objects), s)). The other arguments are reused as they stand.
            var args = new List<Expression>(m.Arguments);
            args[0] = postQueryTransformsExpression;
            postQueryTransformsExpression = Expression.Call(m.Object, m.Method, args);
            return m;
        }

        /// <summary>
        /// True only for Queryable.Select whose lambda body is a bare parameter; a body such as x
        /// =&gt; x.Name is a real projection.
        /// </summary>
        private bool IsNopSelect(MethodCallExpression m)
        {
            var method = m.Method;
            if (method.Name != "Select" || method.DeclaringType != typeof(Queryable))
                return false;
            var selectExpression = (LambdaExpression)StripQuotes(m.Arguments[1]);
            return selectExpression.Body.NodeType == ExpressionType.Parameter;            
        }

        /// <summary>
        /// Expected arguments are the source, a constant timeout, a constant parameter and a quoted
        /// lambda whose body invokes a constant delegate. Each is cast to that shape, so any other
        /// shape throws InvalidCastException rather than NotSupportedException.
        /// </summary>
        private Expression ProcessInvokeExtension(MethodCallExpression m)
        {
            if (m.Arguments.Count != 4)
                return ThrowNotSupported(m);

            // EvalMethod doubles as the marker that an Invoke or InvokeFilter has already been
            // seen.
            if (translatorResult.EvalMethod != null)
                throw new NotSupportedException("Only one Invoke call is allowed in a query.");

            // Invoke must consume server results directly, so it may not follow a client-side
            // operator; after it, no Where or Count goes to the server.
            AssertNotProcessingClientSideWork();
            finishedProcessingServerSideWork = true;

            int i = 1; //First argument is the extension method target.
            translatorResult.InvokeTimeout = (TimeSpan)((ConstantExpression)m.Arguments[i++]).Value;
            // The parameter type comes from the argument's static type, so a null parameter value
            // still carries its declared type.
            translatorResult.InvokeParamType = m.Arguments[i].Type;
            translatorResult.InvokeParam = ((ConstantExpression)m.Arguments[i++]).Value;
            LambdaExpression functionLambda = (LambdaExpression)StripQuotes(m.Arguments[i++]);
            // The delegate is the constant target of the InvocationExpression in the lambda body.
            translatorResult.EvalMethod = (Delegate)((ConstantExpression)((InvocationExpression)functionLambda.Body).Expression).Value;

            // A void delegate needs no merge and leaves the client transform unchanged; a delegate
            // with a result must be merged.
            Type resultType = translatorResult.EvalMethod.Method.ReturnType;

            if (resultType != typeof(void))
            {
                // The parent on the expression stack is the call whose source is this Invoke,
                // because VisitMethodCall visits Arguments[0] while that call is still pushed.
                Expression parentExpression = GetParentExpression();

                if (parentExpression == null
                    || parentExpression.NodeType != ExpressionType.Call
                    || ((MethodCallExpression)parentExpression).Method.DeclaringType != typeof(QueryableExtensions)
                    || ((MethodCallExpression)parentExpression).Method.Name != "Merge")
                {
                    throw new NotSupportedException(string.Format("This Invoke signature requires that it be followed by a Merge operation: '{0}'", m));
                }

                // The client-side delegate now starts from the Invoke result, taking it as its
                // single parameter named source and returning it unchanged; later client operators
                // chain on top of it.
                postQueryTransformsParameter = Expression.Parameter(resultType, "source");
                postQueryTransformsExpression = postQueryTransformsParameter;
            }

            return m;
        }

        /// <summary>
        /// By now the Invoke has been visited as Arguments[0], so EvalMethod and the client
        /// transform are already set; this call only checks the shape and records the merge
        /// delegate.
        /// </summary>
        private Expression ProcessMergeExtension(MethodCallExpression m)
        {
            if (m.Arguments[0].NodeType != ExpressionType.Call)
            {
                throw new NotSupportedException("Merge method must immediately follow Invoke method");
            }

            // Only an Invoke call directly beneath is accepted; any operator between them, even a
            // Where, raises this error.
            var invokeMethodCall = ((MethodCallExpression)m.Arguments[0]);
            if (invokeMethodCall.Method.DeclaringType != typeof(QueryableExtensions) || invokeMethodCall.Method.Name != "Invoke")
            {
                throw new NotSupportedException("Merge method must immediately follow Invoke method");
            }

            var mergeLambda = (LambdaExpression)StripQuotes(m.Arguments[1]);
            // The merge delegate is extracted the same way as Invoke's, as the constant target of
            // the invocation in the lambda body.
            translatorResult.MergeMethod = (Delegate)((ConstantExpression)((InvocationExpression)mergeLambda.Body).Expression).Value;
            return m;
        }

        /// <summary>
        /// Same argument shape and single-call rule as Invoke, but no Merge is required: the merge
        /// delegate is fixed to PmiFilterMergeMethod and IsPmiFilter is set. The client transform
        /// is not touched.
        /// </summary>
        private Expression ProcessFilterInGridExtension(MethodCallExpression m)
        {
            if (m.Arguments.Count != 4)
                return ThrowNotSupported(m);

            if (translatorResult.EvalMethod != null)
                throw new NotSupportedException("Only one Invoke/Filter call is allowed in a query.");

            AssertNotProcessingClientSideWork();
            finishedProcessingServerSideWork = true;

            int i = 1; //First argument is the extension method target.
            translatorResult.InvokeTimeout = (TimeSpan)((ConstantExpression)m.Arguments[i++]).Value;
            translatorResult.InvokeParamType = m.Arguments[i].Type;
            translatorResult.InvokeParam = ((ConstantExpression)m.Arguments[i++]).Value;
            LambdaExpression functionLambda = (LambdaExpression)StripQuotes(m.Arguments[i++]);
            translatorResult.EvalMethod = (Delegate)((ConstantExpression)((InvocationExpression)functionLambda.Body).Expression).Value;

            // The cast fixes the merge signature to two StateServerKey sequences in and one out.
            translatorResult.MergeMethod = (Func<IEnumerable<StateServerKey>, IEnumerable<StateServerKey>, IEnumerable<StateServerKey>>)QueryableExtensions.PmiFilterMergeMethod;
            translatorResult.IsPmiFilter = true;

            return m;
        }

        /// <summary>
        /// HasAllTags, HasAnyTag and HasTags each locate the tag holder slot first, then turn their
        /// tag arguments into bitmaps.
        /// </summary>
        private Expression ProcessTagExtensions(MethodCallExpression m)
        {
            Expression taggableArgument = m.Arguments[0];
            // The target is viewed as ITaggable so that visiting it sets effectiveType to that
            // interface, and the TagHolder lookup tries the interface-qualified name first. For a
            // parameter of type T this runs VisitParameter and then the Convert branch of
            // VisitUnary, which throws if T does not implement ITaggable.
            if (taggableArgument.Type != typeof(ITaggable))
            {
                taggableArgument = Expression.Convert(taggableArgument, typeof(ITaggable));
            }
            Visit(taggableArgument);
            // Read only after the visit, since the slot depends on the effective type just set.
            int tagHolderSlot = this.TagHolderMetadataSlot;

            if (m.Method.Name == "HasAllTags")
            {
                // The tag argument must visit to a TagValuesOperand, which VisitConstant produces
                // for a constant IEnumerable<string>; anything else fails the cast.
                Visit(m.Arguments[1]);
                this.sydavanQueryExpression = new HasAllTagsExpression(tagHolderSlot, ((TagValuesOperand)this.sydavanQueryOperand).TypedIndexValue);
                return m;
            }
            else if (m.Method.Name == "HasAnyTag")
            {
                Visit(m.Arguments[1]);
                this.sydavanQueryExpression = new HasAnyTagsExpression(tagHolderSlot, ((TagValuesOperand)this.sydavanQueryOperand).TypedIndexValue);
                return m;
            }
            else if (m.Method.Name == "HasTags")
            {
                Visit(m.Arguments[1]);
                // The required tags are read before the second visit overwrites
                // sydavanQueryOperand.
                SparseBitmap requiredTags = ((TagValuesOperand)this.sydavanQueryOperand).TagValues;
                Visit(m.Arguments[2]);
                SparseBitmap optionalTags = ((TagValuesOperand)this.sydavanQueryOperand).TagValues;
                // The node receives the union of both sets and the required set on its own: for
                // required {a} and optional {b}, that is {a, b} and {a}.
                SparseBitmap allTags = optionalTags.Or(requiredTags);
                this.sydavanQueryExpression = new HasTagsExpression(tagHolderSlot, new TypedIndexValue(allTags), new TypedIndexValue(requiredTags));
                return m;
            }
            else
            {
                return ThrowNotSupported(m);
            }
        }

        /// <summary>
        /// This got used to be treated like an equals comparison on the string
        /// but in theory it's not the same. I needed a real Like operator, not an equals
        /// </summary>
        private Expression ProcessContainsMethod(MethodCallExpression m)
        {
            // For string.Contains(string), the instance and the argument are visited into operands
            // in that order and paired in a StringContainsExpression; unlike comparisons, no
            // swapping of sides is done here.
            if (m.Method.DeclaringType == typeof(string) // If this is a string contains call
                    && m.Object != null && m.Arguments.Count == 1 // With an instance and parameter
                    && m.Arguments[0].Type == typeof(string)) // And the argument has type string
            {
                // We'll be ok with this string.Contains(string) call
                Visit(m.Object);
                SydavanOperand firstOperand = sydavanQueryOperand;
                Visit(m.Arguments[0]); // handle the evaluation of the second operand here because we want to specialize processing here for strings
                SydavanOperand secondOperand = sydavanQueryOperand;
                sydavanQueryExpression = new StringContainsExpression(firstOperand, secondOperand);
                return m;
            }
            // Enumerable.Contains(collection, value) called statically, with the collection first.
            if (m.Method.DeclaringType == typeof(Enumerable) && m.Object == null && m.Arguments.Count == 2) // is this an extension method being called statically on enumeration
            {
                sydavanQueryExpression = GetCollectionContainsExpression(m.Arguments[0], m.Arguments[1]);
                return m;
            }
            // List<T>.Contains(value) on an instance, with the list as the call's Object. Other
            // collection types such as HashSet fall through to the error.
            if (m.Method.DeclaringType.IsGenericType && m.Method.DeclaringType.GetGenericTypeDefinition() == typeof(List<>) // The declaring type is something like some type of List
               && m.Object != null && m.Arguments.Count == 1) // And it's being called with an object instance with one parameter
            {
                sydavanQueryExpression = GetCollectionContainsExpression(m.Object, m.Arguments[0]);
                return m;
            }
            else
            {
                return ThrowNotSupported(m);
            }
        }

        /// <summary>
        /// Expands collection.Contains(x.Prop) into an OR of equality tests, one per element. The
        /// collection must already be a constant; the two messages differ only in the advice given
        /// for List and for other sequences.
        /// </summary>
        private QueryExpression GetCollectionContainsExpression(Expression collection, Expression containeeExpression)
        {
            if (!(collection is ConstantExpression))
            {
                if (collection.Type.IsGenericType && collection.Type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    ThrowNotSupported("The Contains method is only supported for constant expressions. Try evaluating the List outside the scope of the query and using the resulting reference in the query.");
                }
                else
                {
                    ThrowNotSupported("The Contains method is only supported for constant expressions. Try evaluating the IEnumerable as an array using Enumerable.ToArray() outside the scope of the query and using the resulting array in the query.");
                }
                // ThrowNotSupported throws in every case; this return only satisfies the compiler.
                return null;
            }
            // The searched-for value must visit to a PropertySpecOperand, an indexed member of the
            // lambda parameter; a constant here fails the cast.
            Visit(containeeExpression);
            PropertySpecOperand searchingForPropertySpecMetadata = (PropertySpecOperand)sydavanQueryOperand;
            Type containeeType = containeeExpression.Type;
            QueryExpression orStatement = null;
            foreach (var containee in (IEnumerable)((ConstantExpression)collection).Value)
            {
                QueryExpression compareExpression;
                // Each element is typed by the containee's static type, not by its own runtime
                // type.
                var typedValue = TypedIndexValue.Create(containeeType, containee);
                // Hashed properties use the hash-table lookup and others a plain equality compare,
                // as == does in GetQueryExpression.
                if (searchingForPropertySpecMetadata.IsHashed)
                {
                    compareExpression = new HashableCompareExpression(
                           searchingForPropertySpecMetadata.PropSpecIndex,
                           typedValue,
                           searchingForPropertySpecMetadata.HashtableNumber);
                }
                else
                    compareExpression = new CompareValuesExpression(
               ComparisonOperator.Equal,
               searchingForPropertySpecMetadata.PropSpecIndex,
               typedValue);


                // The chain is left-deep: {1, 2, 3} on Id becomes Or(Or(Id == 1, Id == 2), Id ==
                // 3).
                if (orStatement == null)
                {
                    orStatement = compareExpression;
                }
                else
                {
                    orStatement = new OrExpression(orStatement, compareExpression);
                }
            }
            // An empty collection matches nothing, expressed as Not(type check) exactly as for the
            // where clause c => false.
            if (orStatement == null)
            {
                var mgr = IndexedPropertiesManager.GetManager(typeof(T));
                var typeIndexInfo = mgr[typeof(T)];
                orStatement = new NotExpression(new CompareValuesExpression(
                    ComparisonOperator.Equal,
                    typeIndexInfo.PropertySlot,
                    typeIndexInfo.TypeSignature));
            }
            return orStatement;
        }

        /// <summary>
        /// The ThrowNotSupported overloads declare return types only so callers can write return
        /// ThrowNotSupported(...); each of them throws.
        /// </summary>
        private MethodCallExpression ThrowNotSupported(MethodCallExpression m)
        {
            throw new NotSupportedException(string.Format("The method '{1}.{0}' is not supported", m.Method.Name, m.Method.DeclaringType.FullName));
        }

        private Expression ThrowNotSupported(BinaryExpression b)
        {
            throw new NotSupportedException(string.Format("The expression '{0}' is not supported", b));
        }

        private Expression ThrowNotSupported(string genericMessage)
        {
            throw new NotSupportedException(genericMessage);
        }

        /// <summary>
        /// Removes the cast to int that C# inserts around small integer types. For x.B == 5 with B
        /// a byte, the tree is Convert(x.B) == 5; the cast is dropped so x.B resolves as a
        /// property, and the constant is later converted to the property's type. It is dropped only
        /// when the other side is a constant, has the operand's own type, or is a cast from that
        /// same type.
        /// </summary>
        private Expression UndoIntegerCast(Expression exprToUndo, Expression otherExpression)
        {
            if (exprToUndo.NodeType == ExpressionType.Convert)
            {
                UnaryExpression unaryOperation = (UnaryExpression)exprToUndo;
                if (exprToUndo.Type == typeof(int))
                {
                    if (otherExpression.NodeType == ExpressionType.Constant)
                    {
                        return unaryOperation.Operand;
                    }
                    else if (otherExpression.Type == unaryOperation.Operand.Type)
                    {
                        return unaryOperation.Operand;
                    }
                    else if (otherExpression.NodeType == ExpressionType.Convert)
                    {
                        UnaryExpression otherUnaryOperation = (UnaryExpression)otherExpression;
                        if (unaryOperation.Operand.Type == otherUnaryOperation.Operand.Type)
                        {
                            return unaryOperation.Operand;
                        }
                    }
                }
            }

            return exprToUndo;
        }

        /// <summary>
        /// Not wraps the translated operand predicate. Convert visits its operand first, keeping
        /// the operand that visit produced, then switches the effective type when casting to a base
        /// type or interface of T, or to a type derived from T. A cast to the nullable form of the
        /// operand's own type, such as int to int?, passes through; other casts, such as an int
        /// property to long, are rejected.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    sydavanQueryExpression = new NotExpression(VisitPredicate(u.Operand));
                    break;
                case ExpressionType.Convert:
                    Visit(u.Operand);
                    if (u.Type.IsAssignableFrom(typeof(T)))
                    {
                        effectiveType.SetType(u.Type);
                    }
                    else if (typeof(T).IsAssignableFrom(u.Type))
                    {
                        effectiveType.SetType(u.Type);
                    }
                    else if (!(TypeHelper.IsNullableType(u.Type) && u.Type.GetGenericArguments()[0] == u.Operand.Type))
                    {
                        throw new NotSupportedException(string.Format("The operator '{0}' in '{1}' is not supported", u.NodeType, whereClauseExpression));
                    }
                    break;
                default:
                    throw new NotSupportedException(string.Format("The operator '{0}' in '{1}' is not supported", u.NodeType, whereClauseExpression));
            }
            return u;
        }

        /// <summary>
        /// Logical operators go to VisitLogicalBinary; ==, != and orderings end in a property
        /// comparison, unless a bool constant or a pair of predicates allows a rewrite. Any other
        /// operator, such as arithmetic, is rejected.
        /// </summary>
        protected override Expression VisitBinary(BinaryExpression b)
        {
            Expression left = b.Left, right = b.Right;
            switch (b.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return VisitLogicalBinary(b, left, right);
                case ExpressionType.Equal:
                    ConstantExpression constLeftExpr, constRightExpr;
                    // A null constant is retyped to the other side's type, so VisitConstant
                    // creates the typed value with that type rather than object.
                    if (right.NodeType == ExpressionType.Constant)
                    {
                        constRightExpr = (ConstantExpression)right;
                        if (constRightExpr.Value == null)
                        {
                            right = Expression.Constant(null, left.Type);
                        }
                        else if (constRightExpr.Type == typeof(bool))
                        {
                            // A predicate compared with a bool constant is rewritten, so (x.A > 1)
                            // == false is visited as Not(x.A > 1). A plain bool member in x.Flag
                            // == true is not a predicate and falls through to a property
                            // comparison.
                            if (IsPredicate(left))
                            {
                                return RewriteBooleanConstantExpression((bool)constRightExpr.Value, left);
                            }
                        }
                    }
                    else if (left.NodeType == ExpressionType.Constant && IsPredicate(right))
                    {
                        // Only reached when the right side is a predicate, so in null == x.Name
                        // the left constant keeps its original type and goes straight to the
                        // comparison.
                        constLeftExpr = (ConstantExpression)left;
                        if (constLeftExpr.Value == null)
                        {
                            left = Expression.Constant(null, right.Type);
                        }
                        else if (constLeftExpr.Type == typeof(bool))
                        {
                            return RewriteBooleanConstantExpression((bool)constLeftExpr.Value, right);
                        }
                    }
                    else if (IsPredicate(left) && IsPredicate(right))
                    {
                        // Two predicates compared for equality become an EqualsExpression of both
                        // translated sides.
                        return VisitLogicalBinary(b, left, right);
                    }
                    break;
                case ExpressionType.NotEqual:
                    // Mirrors the Equal case with the bool flipped, so p != true is visited as
                    // Not(p).
                    if (right.NodeType == ExpressionType.Constant)
                    {
                        constRightExpr = (ConstantExpression)right;
                        if (constRightExpr.Value == null)
                        {
                            right = Expression.Constant(null, left.Type);
                        }
                        // This check is not in an else branch. A null constant here has type
                        // object, not bool, so it still goes on to the property comparison below,
                        // as does a bool member such as x.Flag != false.
                        if (constRightExpr.Type == typeof(bool) && IsPredicate(left))
                        {
                            return RewriteBooleanConstantExpression(!(bool)constRightExpr.Value, left);
                        }
                    }
                    else if (left.NodeType == ExpressionType.Constant)
                    {
                        // Here the null retyping happens whatever the right side is, while the
                        // bool rewrite still needs a predicate on the right.
                        constLeftExpr = (ConstantExpression)left;
                        if (constLeftExpr.Value == null)
                        {
                            left = Expression.Constant(null, right.Type);
                        }
                        else if (constLeftExpr.Type == typeof(bool) && IsPredicate(right))
                        {
                            return RewriteBooleanConstantExpression(!(bool)constLeftExpr.Value, right);
                        }
                    }
                    else if (IsPredicate(left) && IsPredicate(right))
                    {
                        return VisitLogicalBinary(b, left, right);
                    }
                    break;
                // Orderings need no rewrite and go straight to the operand handling below.
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    break;
                default:
                    throw new NotSupportedException(string.Format("The binary operator '{0}' is not supported", b.NodeType));
            }
            // Recognizes a.CompareTo(b) op 0 and the static string, decimal or Guid Compare(a, b)
            // op 0, and uses a op b instead: x.Name.CompareTo("m") > 0 becomes x.Name > "m". Only
            // an int zero qualifies; with any other constant the call is kept and rejected when
            // visited.
            if (left.NodeType == ExpressionType.Call && right.NodeType == ExpressionType.Constant)
            { // Ok, we can live with left being a method call
                MethodCallExpression leftCall = (MethodCallExpression)left;
                ConstantExpression rightExp = (ConstantExpression)right;
                if ((rightExp.Value != null && rightExp.Value.GetType() == typeof(int) && (int)rightExp.Value == 0))
                {
                    // Expression is compare expression
                    if (leftCall.Method.Name == "CompareTo" && !leftCall.Method.IsStatic && leftCall.Arguments.Count == 1)
                    {
                        left = leftCall.Object;
                        right = leftCall.Arguments[0];
                    }
                    else if ((leftCall.Method.DeclaringType == typeof(string) || leftCall.Method.DeclaringType == typeof(decimal) || leftCall.Method.DeclaringType == typeof(Guid))
                        && leftCall.Method.Name == "Compare" && leftCall.Method.IsStatic && leftCall.Arguments.Count == 2)
                    {
                        left = leftCall.Arguments[0];
                        right = leftCall.Arguments[1];
                    }
                }
            }
            else if (IsPredicate(left))
            {
                // A predicate on either side of an ordering, or of an equality not rewritten
                // above, cannot become a property comparison.
                return ThrowNotSupported(b);
            }
            else if (IsPredicate(right))
            {
                return ThrowNotSupported(b);
            }

            // Undo Integer cast if a CompareTo(x, y) was resolved
            left = UndoIntegerCast(left, right);
            // The right side is checked against the already updated left. For Convert(x.B) <
            // Convert(x.C) with both bytes, the first call strips the left cast because the right
            // cast has the same source type, and this call strips the right one because the left
            // now has that type.
            right = UndoIntegerCast(right, left);

            // Each side is visited on its own; VisitValue restores the previous operand
            // afterwards, so the two results do not overwrite each other.
            SydavanOperand lvalue = VisitValue(left);
            SydavanOperand rvalue = VisitValue(right);
            sydavanQueryExpression = GetQueryExpression(b, lvalue, rvalue);
            return b;
        }

        /// <summary>
        /// Only bool or bool? operands are combined. A constant on either side short-circuits
        /// through RewriteBooleanConstantExpression, so true &amp;&amp; p and false || p become p;
        /// otherwise both sides are translated as separate predicates and joined by
        /// GetQueryExpression, which also serves == and != between predicates.
        /// </summary>
        private Expression VisitLogicalBinary(BinaryExpression b, Expression left, Expression right)
        {
            QueryExpression leftQueryExpression, rightQueryExpression;
            if (IsBoolean(left.Type))
            {
                switch (left.NodeType)
                {
                    case ExpressionType.Constant:
                        return RewriteBooleanConstantExpression(b.NodeType, (bool)((ConstantExpression)left).Value, right);
                    default:
                        if (right.NodeType == ExpressionType.Constant)
                        {
                            return RewriteBooleanConstantExpression(b.NodeType, (bool)((ConstantExpression)right).Value, left);
                        }
                        else
                        {
                            leftQueryExpression = VisitPredicate(left);
                            rightQueryExpression = VisitPredicate(right);

                            sydavanQueryExpression = GetQueryExpression(b, leftQueryExpression, rightQueryExpression);
                        }
                        break;
                }
                return b;
            }
            else
            {
                return ThrowNotSupported(b);
            }
        }

        /// <summary>
        /// Combines two translated predicates: &amp;&amp; and &amp; give And, || and | give Or, ==
        /// gives Equals, and != gives Not(Equals). A null side or any other operator is rejected.
        /// </summary>
        private QueryExpression GetQueryExpression(BinaryExpression b, QueryExpression leftOperand, QueryExpression rightOperand)
        {
            if (leftOperand != null && rightOperand != null)
            {
                switch (b.NodeType)
                {
                    case ExpressionType.And:
                    case ExpressionType.AndAlso:
                        return new AndExpression(leftOperand, rightOperand);
                    case ExpressionType.Or:
                    case ExpressionType.OrElse:
                        return new OrExpression(leftOperand, rightOperand);
                    case ExpressionType.Equal:
                        return new EqualsExpression(leftOperand, rightOperand);
                    case ExpressionType.NotEqual:
                        return new NotExpression(new EqualsExpression(leftOperand, rightOperand));
                }
            }
            ThrowNotSupported(b);
            return null;
        }

        /// <summary>
        /// Puts the property on the left: when the left side is a constant, the sides are swapped
        /// and the operator mirrored, so 5 &lt; x.A becomes x.A &gt; 5. Property against constant
        /// converts the constant to the property's return type; property against property compares
        /// two slots. Two constants, or tag operands, are rejected.
        /// </summary>
        private QueryExpression GetQueryExpression(BinaryExpression b, SydavanOperand left, SydavanOperand right)
        {
            if (left != null && right != null)
            {
                ComparisonOperator comparisonOperator = GetComparisonOp(b);

                if (left.OperandType == SydavanOperandType.QuerySpecValue)
                {
                    comparisonOperator = ReverseOp(comparisonOperator);
                    SydavanOperand temp = left;
                    left = right;
                    right = temp;
                }

                if (left.OperandType == SydavanOperandType.PropertySpecValue && right.OperandType == SydavanOperandType.QuerySpecValue)
                {
                    // Only equality on a hashed property uses the hash-table lookup; orderings and
                    // != on the same property use a value compare.
                    var isHashableMatch = comparisonOperator == ComparisonOperator.Equal && ((PropertySpecOperand)left).IsHashed;
                    if (isHashableMatch)
                        return new HashableCompareExpression(
                               ((PropertySpecOperand)left).PropSpecIndex,
                               ((QuerySpecOperand)right).TypedIndexValue.ConvertTo(((PropertySpecOperand)left).ReturnType),
                               ((PropertySpecOperand)left).HashtableNumber);
                    else
                        return new CompareValuesExpression(
               comparisonOperator,
               ((PropertySpecOperand)left).PropSpecIndex,
               ((QuerySpecOperand)right).TypedIndexValue.ConvertTo(((PropertySpecOperand)left).ReturnType));
                }
                else if (left.OperandType == SydavanOperandType.PropertySpecValue && right.OperandType == SydavanOperandType.PropertySpecValue)
                {
                    PropertySpecOperand leftOperand = (PropertySpecOperand)left;
                    PropertySpecOperand rightOperand = (PropertySpecOperand)right;
                    return new CompareValuesExpression(
                        comparisonOperator, leftOperand.PropSpecIndex, rightOperand.PropSpecIndex);
                }
            }
            ThrowNotSupported(b);
            return null;
        }

        /// <summary>
        /// Maps the six comparison operators; logical operators do not reach here because
        /// VisitBinary returns for them earlier.
        /// </summary>
        private ComparisonOperator GetComparisonOp(BinaryExpression b)
        {
            switch (b.NodeType)
            {
                case ExpressionType.Equal:
                    return ComparisonOperator.Equal;
                case ExpressionType.NotEqual:
                    return ComparisonOperator.NotEqual;
                case ExpressionType.LessThan:
                    return ComparisonOperator.LessThan;
                case ExpressionType.LessThanOrEqual:
                    return ComparisonOperator.LessOrEqual;
                case ExpressionType.GreaterThanOrEqual:
                    return ComparisonOperator.GreaterOrEqual;
                case ExpressionType.GreaterThan:
                    return ComparisonOperator.GreaterThan;
            }
            throw new NotSupportedException(string.Format("{0} is not supported as a comparison operator.", b.NodeType));
        }

        // Used for >, >=, <, <= as those move from constant/property spec to paradigm described in processing query spec operands
        private ComparisonOperator ReverseOp(ComparisonOperator op)
        {
            // This mirrors the operator rather than negating it: LessThan becomes GreaterThan, not
            // GreaterOrEqual, while Equal and NotEqual stay as they are.
            switch (op)
            {
                case ComparisonOperator.Equal:
                    return ComparisonOperator.Equal;
                case ComparisonOperator.NotEqual:
                    return ComparisonOperator.NotEqual;
                case ComparisonOperator.LessThan:
                    return ComparisonOperator.GreaterThan;
                case ComparisonOperator.LessOrEqual:
                    return ComparisonOperator.GreaterOrEqual;
                case ComparisonOperator.GreaterOrEqual:
                    return ComparisonOperator.LessOrEqual;
                case ComparisonOperator.GreaterThan:
                    return ComparisonOperator.LessThan;
            }
            return op;
        }

        /// <summary>
        /// Translates a boolean expression into a QueryExpression and returns it, restoring the
        /// caller's sydavanQueryExpression afterwards so results can be combined. effectiveType is
        /// cleared first so member lookups start again from the lambda parameter.
        /// </summary>
        protected virtual QueryExpression VisitPredicate(Expression expr)
        {
            effectiveType.Clear();
            var oldQueryExpression = sydavanQueryExpression;
            try
            {
                // A bool value that is not already a predicate, such as the member x.IsActive,
                // becomes x.IsActive == true so it goes through the comparison path; constants are
                // left alone and rejected below.
                if (!IsPredicate(expr) && expr.Type == typeof(bool) && expr.NodeType != ExpressionType.Constant) // implies would be better to get rid of second comparison from last test in disjunction, but the operator can be br or cond!
                {
                    expr = Expression.Equal(expr, Expression.Constant(true));
                }
                Visit(expr);

                if (!IsPredicate(expr))  // Mainly because here expr can still be constant!
                {
                    throw new NotSupportedException(string.Format("Can't translate expression {0} to StateServer query", expr));
                }
                return sydavanQueryExpression;
            }
            finally
            {
                sydavanQueryExpression = oldQueryExpression;
            }
        }

        /// <summary>
        /// Same save-and-restore pattern for operands: returns what visiting expr left in
        /// sydavanQueryOperand and puts the caller's value back.
        /// </summary>
        protected virtual SydavanOperand VisitValue(Expression expr)
        {
            var oldQueryOperand = sydavanQueryOperand;
            try
            {
                Visit(expr);
                return sydavanQueryOperand;
            }
            finally
            {
                sydavanQueryOperand = oldQueryOperand;
            }
        }

        /// <summary>
        /// p == true visits p and p == false visits Not(p); the visit leaves its result in
        /// sydavanQueryExpression.
        /// </summary>
        private Expression RewriteBooleanConstantExpression(bool boolToMatch, Expression expr)
        {
            if (boolToMatch.Equals(false))
            {
                expr = Expression.Not(expr);
            }

            return Visit(expr);
        }

        /// <summary>
        /// Simplifies a logical operator with one constant side: true &amp;&amp; p and false || p
        /// reduce to the translated p, while true || p returns a true constant without building a
        /// query node.
        /// </summary>
        private Expression RewriteBooleanConstantExpression(ExpressionType expressionType, bool constantVal, Expression expr)
        {
            switch (expressionType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    if (constantVal)
                    {
                        sydavanQueryExpression = VisitPredicate(expr);
                        return expr;
                    }
                    else
                    {
                        // false && p matches nothing, as the where clause c => false does.
                        sydavanQueryExpression = GetConstantWhereExpression(Expression.Lambda(Expression.Constant(false)));
                        return Expression.Constant(false);
                    }
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    if (!constantVal)
                    {
                        sydavanQueryExpression = VisitPredicate(expr);
                        return expr;
                    }
                    else
                    {
                        return Expression.Constant(true);
                    }
            }
            throw new NotSupportedException(string.Format("Expression {0} is not supported", whereClauseExpression));
        }

        /// <summary>
        /// bool? counts too, so lifted comparisons and nullable logical operators qualify.
        /// </summary>
        protected virtual bool IsBoolean(Type type)
        {
            return type == typeof(bool) || type == typeof(bool?);
        }

        /// <summary>
        /// Comparisons count as predicates in every case; logical operators, Not and method calls
        /// only when they produce bool or bool?, so an integer &amp; or a non-bool call is a value.
        /// Members and constants are never predicates, which is why VisitPredicate wraps bool
        /// members.
        /// </summary>
        protected virtual bool IsPredicate(Expression expr)
        {
            switch (expr.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:

                    return IsBoolean(((BinaryExpression)expr).Type);
                case ExpressionType.Not:

                    return IsBoolean(((UnaryExpression)expr).Type);
                case ExpressionType.Equal:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.NotEqual:

                    return true;
                case ExpressionType.Call:
                    return IsBoolean(((MethodCallExpression)expr).Type);
            }
            return false;
        }

        /// <summary>
        /// A root constant typed IQueryable&lt;T&gt; is checked by its runtime type, so a
        /// QueryFilter root is recognized.
        /// </summary>
        protected override Expression VisitConstant(ConstantExpression c)
        {
            var constantType = c.Type;

            if (constantType == typeof(IQueryable<T>) && c.Value != null)
            {
                constantType = c.Value.GetType();
            }

            // A QueryFilter<T> root starts the client-side delegate: it takes the returned key
            // list, casts each item to StateServerKey and maps it to new
            // CachedObjectId<T>(ssk).Value, yielding IEnumerable<T>.
            if (constantType == typeof(QueryFilter<T>))
            {
                var keyList = Expression.Parameter(typeof(IEnumerable), "keyList");

                var filterAsKey = Expression.Lambda<Func<IEnumerable, IEnumerable<T>>>(
                    Expression.Call(null, SelectMethodInfo.MakeGenericMethod(typeof(StateServerKey), typeof(T)),
                        Expression.Call(null, typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(typeof(StateServerKey)), keyList),
                            (Expression<Func<StateServerKey, T>>)(ssk => new CachedObjectId<T>(ssk).Value)), new ParameterExpression[] { keyList });

                postQueryTransformsParameter = filterAsKey.Parameters[0];
                postQueryTransformsExpression = filterAsKey.Body;
            }
            else if (constantType == typeof(QueryFilter<CachedObjectId<T>>))
            {
                // A QueryFilter<CachedObjectId<T>> root does the same but stops at the id,
                // yielding IEnumerable<CachedObjectId<T>>.
                var keyList = Expression.Parameter(typeof(IEnumerable), "keyList");

                var filterAsKey = Expression.Lambda<Func<IEnumerable, IEnumerable<CachedObjectId<T>>>>(
                    Expression.Call(null, SelectMethodInfo.MakeGenericMethod(typeof(StateServerKey), typeof(CachedObjectId<T>)),
                        Expression.Call(null, typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(typeof(StateServerKey)), keyList),
                            (Expression<Func<StateServerKey, CachedObjectId<T>>>)(ssk => new CachedObjectId<T>(ssk))), new ParameterExpression[] { keyList });

                postQueryTransformsParameter = filterAsKey.Parameters[0];
                postQueryTransformsExpression = filterAsKey.Body;
            }
            else if (c.Value is IEnumerable<string>)
            {
                // sets up TagValuesOperand to correspond to some Tags being queried for
                sydavanQueryOperand = new TagValuesOperand(namedCache.TagDictionary.GetBitsCorrespondingTo((IEnumerable<string>)c.Value));
            }
            else
            {
                // Any other constant becomes a query value typed by its static type. A single
                // string is IEnumerable<char>, not IEnumerable<string>, so it lands here rather
                // than in the tag branch.
                sydavanQueryOperand = new QuerySpecOperand(TypedIndexValue.Create(c.Type, c.Value));
            }
            return c;
        }

        /// <summary>
        /// The member's target is visited first so effectiveType names the right type. Value on a
        /// CachedObjectId&lt;T&gt; switches to the object type without producing an operand: for id
        /// =&gt; id.Value.Name, the parameter sets CachedObjectId&lt;T&gt;, Value sets T, and Name
        /// resolves against T's index.
        /// </summary>
        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            Visit(m.Expression);
            if (m.Expression.Type == typeof(CachedObjectId<T>) && m.Member.Name == "Value")
            {
                effectiveType.SetType(m.Type);
                return m;
            }
            sydavanQueryOperand = effectiveType.GetPropertySpecInfoFor(m.Member.Name);
            return m;
        }

        /// <summary>
        /// Only lambda parameters of T or CachedObjectId&lt;T&gt; are accepted, and each sets the
        /// effective type for the members read from it.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression p)
        {
            if (p.Type == typeof(T) || p.Type == typeof(CachedObjectId<T>))
            {
                effectiveType.SetType(p.Type);
                return p;
            }
            throw new NotSupportedException(string.Format("The parameter '{0}' must be of type '{1}' or '{2}'. Actual type: '{3}'.", p.Name, typeof(T).FullName, typeof(CachedObjectId<T>).FullName, p.Type));
        }

        #endregion

        /// <summary>
        /// Throws when Invoke, Merge or InvokeFilter follows a client-side operator. To name the
        /// operator it walks from the top of the stack through each call's first argument, skipping
        /// Invoke and Merge calls, and names the first other call; for InvokeFilter that is the
        /// call itself. Errors in the walk are swallowed so a NotSupportedException still results,
        /// with a generic message if no call was found.
        /// </summary>
        private void AssertNotProcessingClientSideWork()
        {
            MethodInfo mi = null;

            if (isProcessingClientSideWork)
            {
                try
                {
                    Expression e = expressionStack.Peek();
                    while (e != null)
                    {
                        if (e.NodeType == ExpressionType.Call
                            && ((MethodCallExpression)e).Arguments.Count > 0)
                        {
                            MethodCallExpression mce = (MethodCallExpression)e;

                            if (!(mce.Method.DeclaringType == typeof(QueryableExtensions)
                                && (mce.Method.Name == "Invoke" || mce.Method.Name == "Merge")))
                            {
                                mi = mce.Method;
                                break;
                            }

                            e = ((MethodCallExpression)e).Arguments[0];
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }

                if (mi != null)
                {
                    throw new NotSupportedException(
                        string.Format(
                        "Invoke/Merge cannot consume the output from the {0}.{1} method. Invoke should immediately follow the Where clause or NamedCache.QueryObjects/NamedCache.QueryKeys methods.",
                        mi.DeclaringType.Name,
                        mi.Name));
                }

                throw new NotSupportedException("Invoke/Merge cannot consume the output from its source.");
            }
        }

        /// <summary>
        /// Returns the generic AsQueryable&lt;TElement&gt;, the overload with a generic return
        /// type, leaving out the non-generic AsQueryable(IEnumerable); the lookup runs once and is
        /// kept in the static field.
        /// </summary>
        private static MethodInfo AsQueryableMethodInfo
        {
            get
            {
                if (_asQueryableMethodInfo == null)
                {
                    _asQueryableMethodInfo =
                        typeof(Queryable).GetMethods().
                        Where(mi => mi.Name == "AsQueryable" && mi.ReturnType.IsGenericType).
                        First();
                }
                return _asQueryableMethodInfo;
            }
        }

        /// <summary>
        /// Finds the Enumerable.Select overload whose selector is Func&lt;,&gt;, leaving out the
        /// one whose selector also takes an index; Single throws unless exactly one matches. The
        /// lookup runs again on each use.
        /// </summary>
        private static MethodInfo SelectMethodInfo
        {
            get
            {
                return typeof(Enumerable).GetMethods().
                    Single(mi => mi.Name == "Select"
                        && mi.GetParameters().Length == 2
                        && mi.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>));
            }
        }

        /// <summary>
        /// Depends on the current effectiveType, so it must be read right after the tag target has
        /// been visited.
        /// </summary>
        private int TagHolderMetadataSlot
        {
            get
            {
                return this.effectiveType.GetPropertySpecInfoFor("TagHolder").PropSpecIndex;
            }
        }

        #region Member Variables

        /// <summary>
        /// Tracks the type that member names resolve against during a predicate visit. A class type
        /// selects the IndexedPropertiesManager; an interface type, kept alongside the class, adds
        /// an interface-qualified first try to each lookup.
        /// </summary>
        internal class EffectiveType
        {
            private Type _interfaceType;
            private Type _classType;
            private IndexedPropertiesManager _propertiesManager;

            /// <summary>
            /// An interface keeps the current class and its manager; a class clears the interface
            /// and drops the cached manager only when the class actually changes.
            /// </summary>
            public void SetType(Type t)
            {
                if (t.IsInterface)
                {
                    _interfaceType = t;
                }
                else
                {
                    _interfaceType = null;
                    if (t != _classType)
                    {
                        _classType = t;
                        _propertiesManager = null;
                    }
                }
            }

            public void Clear()
            {
                _interfaceType = null;
                _classType = null;
                _propertiesManager = null;
            }

            /// <summary>
            /// Fetched lazily for the class type and reused until SetType changes the class or
            /// Clear runs.
            /// </summary>
            private IndexedPropertiesManager PropertiesManager
            {
                get
                {
                    if (_propertiesManager == null)
                    {
                        _propertiesManager = IndexedPropertiesManager.GetManager(_classType);
                    }
                    return _propertiesManager;
                }
            }

            /// <summary>
            /// With an interface set, the key of the interface's full name, a dot and the member is
            /// tried first, and on a hit the operand carries that qualified name; otherwise the
            /// plain name is used. A member without an index entry is rejected.
            /// </summary>
            public PropertySpecOperand GetPropertySpecInfoFor(string propertyName)
            {
                IIndexedPropertyInfo pinfo = null;

                if (_interfaceType != null)
                {
                    string fqName = _interfaceType.FullName + ".";
                    pinfo = PropertiesManager[fqName + propertyName];
                    if (pinfo != null)
                    {
                        propertyName = fqName + propertyName;
                    }
                    else
                    {
                        pinfo = PropertiesManager[propertyName];
                    }
                }
                else
                {
                    pinfo = PropertiesManager[propertyName];
                }

                if (pinfo == null)
                {
                    throw new NotSupportedException(string.Format("The member '{0}' has not been annotated with SydavanIndexAttribute and is not in the property index", propertyName));
                }

                return new PropertySpecOperand(pinfo.PropertySlot, propertyName, pinfo.ReturnType, pinfo.IsHashed, pinfo.HashtableNumber);
            }

            /// <summary>
            /// Compares t with the interface slot when t is an interface, else with the class slot.
            /// This overload takes a Type and is separate from object.Equals.
            /// </summary>
            public bool Equals(Type t)
            {
                if (t.IsInterface)
                {
                    return Type.Equals(t, _interfaceType);
                }
                else
                {
                    return Type.Equals(t, _classType);
                }
            }
        }

        /// <summary>
        /// Shared by all visits; VisitPredicate clears it, and parameter, cast and member visits
        /// update it.
        /// </summary>
        EffectiveType effectiveType = new EffectiveType();

        /// <summary>
        /// Source of the tag dictionary that turns tag names into bits.
        /// </summary>
        NamedCache namedCache;

        // Input Linq expression
        Expression linqExpression;

        // The result of translating the expression and compiling the client-side methods.
        TranslatorResult translatorResult;

        /// <summary>
        /// The Where lambda being translated, read only for error messages; ProcessWhereClause sets
        /// and restores it.
        /// </summary>
        LambdaExpression whereClauseExpression;

        /// <summary>
        /// Body of the client-side delegate, grown as client-side operators are chained onto it;
        /// Translate compiles it with the parameter below.
        /// </summary>
        Expression postQueryTransformsExpression;

        /// <summary>
        /// The single parameter of the client-side delegate: the key list for a QueryFilter root,
        /// the count for Count, or the Invoke result.
        /// </summary>
        ParameterExpression postQueryTransformsParameter;

        // Indicates that Process__Extension method has already been processed and we should never see another one.
        bool finishedProcessingServerSideWork;

        // Indicates whether we have processed a client-side generating method (ie: Select, First, Single, ect...)
        // and should push subsequent method calls into postQuery expression instead.
        bool isProcessingClientSideWork;

        // A stack of expressions we are currently processing.  Used to centrally store references to parent Expressions.
        Stack<Expression> expressionStack = new Stack<Expression>();

        // StateServer query AST - target.
        QueryExpression sydavanQueryExpression;

        // Operands are the pieces of the QueryExpressions.
        SydavanOperand sydavanQueryOperand;
        #endregion

    }
}
