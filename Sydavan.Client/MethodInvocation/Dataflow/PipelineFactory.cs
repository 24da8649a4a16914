/*
 * Chooses and instantiates the generic pipeline class that runs a given eval delegate.
 * GetEvalMethodAttributes inspects the delegate's runtime type and turns its Action or Func arity,
 * its first type argument and the caller's local-init and filter flags into EvalMethodAttributes
 * bits. Each factory method maps the resulting combination to an open generic pipeline type,
 * reshapes the delegate's type arguments to that type's parameter list and closes it with
 * MakeGenericType. The closed type is memoized in one static concurrent dictionary shared by both
 * factory methods. Each call still creates a fresh instance through Activator with the invocation
 * args and callback state.
 */
using System;
using System.Collections.Concurrent;

namespace Sydavan.Client.MethodInvocation.Dataflow
{
    internal class PipelineFactory
    {
        /// <summary>
        /// Cache keyed by what decides the pipeline type: the delegate's type and the local-init
        /// and filter flags, so the reflection work runs once per shape, not per delegate.
        /// </summary>
        private static ConcurrentDictionary<(Type, bool, bool), Type> evalMethodToPipelineType = new ConcurrentDictionary<(Type, bool, bool), Type>();
        /// <summary>
        /// Every case here lacks NonVoidReturn, so on a cache miss a Func delegate reaches the
        /// default case and throws. The key fixes both flags to false because this path ignores
        /// local-init and filter settings.
        /// </summary>
        public static EvalPipeline CreateEvalPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
        {
            var cacheKey = (pipelineArgs.EvalMethod.GetType(), false, false);
            if (!evalMethodToPipelineType.TryGetValue(cacheKey, out Type pipelineType))
            {
                // Starts as the delegate's own type arguments, such as [T, P] for Action<T, P> or
                // [T, P, X] for the three-argument form, and is trimmed or extended below to fit
                // the chosen pipeline.
                var evalGenericTypeArgs = pipelineArgs.EvalMethod.GetType().GetGenericArguments();
                Type declaredTypedObjectIdType = null;
                var evalMethodAttributes = GetEvalMethodAttributes(pipelineArgs.EvalMethod, false, false);
                switch (evalMethodAttributes)
                {
                    case EvalMethodAttributes.None:
                        pipelineType = typeof(EvalPipeline<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter:
                        pipelineType = typeof(EvalWithArgsPipeline<,>);
                        break;
                    case EvalMethodAttributes.TargetIsObjectId:
                        pipelineType = typeof(EvalNoDeserializePipeline<,>);
                        break;
                    case EvalMethodAttributes.TargetIsTypedObjectId:
                        // For a typed id target such as CachedObjectId<Order>, its first generic
                        // argument, Order, becomes an extra pipeline type parameter.
                        declaredTypedObjectIdType = evalGenericTypeArgs[0].GetGenericArguments()[0];
                        pipelineType = typeof(EvalNoDeserializePipeline<,,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        pipelineType = typeof(EvalWithArgsNoDeserializePipeline<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        declaredTypedObjectIdType = evalGenericTypeArgs[0].GetGenericArguments()[0];
                        pipelineType = typeof(EvalWithArgsNoDeserializePipeline<,,>);
                        break;
                    default:
                        throw new NotSupportedException($"Eval methods of type {pipelineArgs.EvalMethod.GetType().FullName} " +
                            $"with attributes {evalMethodAttributes.ToString()} are not supported");

                }
                // Drops the third delegate argument, which the pipeline does not take as a type
                // parameter: Action<T, P, X> closes EvalWithArgsPipeline<T, P>.
                if ((evalMethodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    evalGenericTypeArgs = new[] { evalGenericTypeArgs[0], evalGenericTypeArgs[1] };
                }
                // Runs after the trim above, so the typed id type is inserted into the two-element
                // list: Action<CachedObjectId<Order>, int, X> becomes [CachedObjectId<Order>,
                // Order, int].
                if ((evalMethodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    evalGenericTypeArgs = new[] { evalGenericTypeArgs[0], declaredTypedObjectIdType, evalGenericTypeArgs[1] };
                }
                // MakeGenericType throws if the argument count or constraints do not match the
                // open type, so the reshaping above must stay in step with each pipeline's
                // parameter list.
                pipelineType = pipelineType.MakeGenericType(evalGenericTypeArgs);
                // TryAdd tolerates another thread having stored the same key first; both
                // computed the same type.
                evalMethodToPipelineType.TryAdd(cacheKey, pipelineType);
            }

            // Activator uses public constructors, so each pipeline type needs one accepting
            // (PipelineInvocationArgs, object); otherwise it throws MissingMethodException.
            return (EvalPipeline)Activator.CreateInstance(pipelineType, pipelineArgs, callbackState);
        }

        /// <summary>
        /// Every case includes NonVoidReturn, so on a miss an Action delegate reaches the default
        /// case. The key carries the local-init and filter flags because one Func type maps to
        /// different pipelines depending on them: a four-argument Func becomes ForEachPipeline with
        /// local init but EvalAndMergeWithArgsPipeline without.
        /// </summary>
        public static EvalAndMergePipeline CreateEvalAndMergePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
        {
            var cacheKey = (pipelineArgs.EvalMethod.GetType(), pipelineArgs.LocalInitMethod != null, pipelineArgs.MethodInvocationArgs.IsPmiFilterOp);
            if (!evalMethodToPipelineType.TryGetValue(cacheKey, out Type pipelineType))
            {
                var evalGenericTypeArgs = pipelineArgs.EvalMethod.GetType().GetGenericArguments();
                Type declaredTypedObjectIdType = null;
                var evalMethodAttributes = GetEvalMethodAttributes(pipelineArgs.EvalMethod, pipelineArgs.LocalInitMethod != null, pipelineArgs.MethodInvocationArgs.IsPmiFilterOp);
                switch (evalMethodAttributes)
                {
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresLocalInit:
                        // Func<T, P, R, R> keeps [T, P, R]; the trailing return type is dropped.
                        evalGenericTypeArgs = ExtractFromArray(evalGenericTypeArgs, 0, 1, 2);
                        pipelineType = typeof(ForEachPipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.RequiresLocalInit:
                        // The five-argument Func<T, P, S, R, R> is cut to [T, P, R] by the
                        // eval-arg step below, which takes indexes 0, 1 and 3.
                        pipelineType = typeof(ForEachWithStatePipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn:
                        pipelineType = typeof(EvalAndMergePipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter:
                        pipelineType = typeof(EvalAndMergeWithArgsPipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.IsPmiFilterMethod:
                        // A filter pipeline takes only [T, P], so the return type is cut off.
                        Array.Resize(ref evalGenericTypeArgs, 2);
                        pipelineType = typeof(FilterPipeline<,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsObjectId:
                        pipelineType = typeof(EvalAndMergeNoDeserializePipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsTypedObjectId:
                        declaredTypedObjectIdType = evalGenericTypeArgs[0].GetGenericArguments()[0];
                        pipelineType = typeof(EvalAndMergeNoDeserializePipeline<,,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        pipelineType = typeof(EvalAndMergeWithArgsNoDeserializePipeline<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsObjectId | EvalMethodAttributes.IsPmiFilterMethod:
                        Array.Resize(ref evalGenericTypeArgs, 2);
                        pipelineType = typeof(PmiFilterNoDeserializePipeline<,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        declaredTypedObjectIdType = evalGenericTypeArgs[0].GetGenericArguments()[0];
                        pipelineType = typeof(EvalAndMergeWithArgsNoDeserializePipeline<,,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsTypedObjectId | EvalMethodAttributes.IsPmiFilterMethod:
                        declaredTypedObjectIdType = evalGenericTypeArgs[0].GetGenericArguments()[0];
                        // The resize keeps [T, P, R], but only the first two entries are used when
                        // the typed id type is inserted below.
                        Array.Resize(ref evalGenericTypeArgs, 3);
                        pipelineType = typeof(PmiFilterNoDeserializePipeline<,,>);
                        break;
                    // Any other combination, such as a filter whose Func also needs eval args or
                    // local init, is rejected here before anything is cached.
                    default:
                        throw new NotSupportedException($"Eval methods of type {pipelineArgs.EvalMethod.GetType().FullName} " +
                            $"with attributes {evalMethodAttributes.ToString()} are not supported");
                }

                // Applies to every eval-arg case: Func<T, P, X, R> becomes [T, P, R], and for the
                // five-argument form index 3 is R, so the trailing return type is dropped.
                if ((evalMethodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    evalGenericTypeArgs = new[] { evalGenericTypeArgs[0], evalGenericTypeArgs[1], evalGenericTypeArgs[3] };
                }
                if ((evalMethodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    // Typed filter pipelines take three parameters [T, TT, P]; the other typed
                    // pipelines take four [T, TT, P, R].
                    if ((evalMethodAttributes & EvalMethodAttributes.IsPmiFilterMethod) == EvalMethodAttributes.IsPmiFilterMethod)
                    {
                        evalGenericTypeArgs = new[] { evalGenericTypeArgs[0], declaredTypedObjectIdType, evalGenericTypeArgs[1] };
                    }
                    else
                    {
                        evalGenericTypeArgs = new[] { evalGenericTypeArgs[0], declaredTypedObjectIdType, evalGenericTypeArgs[1], evalGenericTypeArgs[2] };
                    }
                }

                pipelineType = pipelineType.MakeGenericType(evalGenericTypeArgs);
                evalMethodToPipelineType.TryAdd(cacheKey, pipelineType);
            }

            return (EvalAndMergePipeline)Activator.CreateInstance(pipelineType, pipelineArgs, callbackState);
        }

        /// <summary>
        /// Copies the source elements at the given indexes in the given order, so indexes 0, 1, 2
        /// over [T, P, R, R] give [T, P, R]. An index outside source throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static T[] ExtractFromArray<T>(T[] source, params int[] indexValues)
        {
            var retVal = new T[indexValues.Length];
            var i = 0;
            foreach (var idx in indexValues)
            {
                retVal[i++] = source[idx];
            }
            return retVal;
        }

        /// <summary>
        /// Classifies the delegate from its runtime type alone. Matching on Name admits only
        /// generic Action`n and Func`n, so the non-generic Action, whose name has no backtick,
        /// falls to the throw. For Action, three type arguments add RequiresEvalArgParamter. For
        /// Func, five add both eval arg and local init, four add local init when a local-init
        /// method exists and eval arg otherwise, and three add nothing beyond NonVoidReturn.
        /// </summary>
        private static EvalMethodAttributes GetEvalMethodAttributes(Delegate evalMethod, bool hasLocalInitMethod, bool isPmiFilterMethod)
        {
            var evalMethodType = evalMethod.GetType();
            var evalGenericTypeArgs = evalMethodType.GetGenericArguments();
            var retVal = EvalMethodAttributes.None;
            if (evalMethodType.Name.StartsWith("Action`"))
            {
                if (evalGenericTypeArgs.Length == 3)
                {
                    retVal |= EvalMethodAttributes.RequiresEvalArgParamter;
                }
            }
            else if (evalMethodType.Name.StartsWith("Func`"))
            {
                retVal |= EvalMethodAttributes.NonVoidReturn;
                if (evalGenericTypeArgs.Length == 5)
                {
                    retVal |= EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.RequiresLocalInit;
                }
                else if (evalGenericTypeArgs.Length == 4)
                {
                    if (hasLocalInitMethod)
                    {
                        retVal |= EvalMethodAttributes.RequiresLocalInit;
                    }
                    else
                    {
                        retVal |= EvalMethodAttributes.RequiresEvalArgParamter;
                    }
                }
            }
            else
            {
                throw new NotSupportedException($"Delegate type {evalMethodType.Name} is not supported in Invoke operations.");
            }

            // A first type argument of exactly CachedObjectId sets TargetIsObjectId, and one whose
            // direct base is CachedObjectId sets TargetIsTypedObjectId. Only the direct base is
            // checked, so a type two levels below CachedObjectId gets neither bit.
            if (evalGenericTypeArgs[0] == typeof(CachedObjectId))
            {
                retVal |= EvalMethodAttributes.TargetIsObjectId;
            }
            else if (evalGenericTypeArgs[0].BaseType == typeof(CachedObjectId))
            {
                retVal |= EvalMethodAttributes.TargetIsTypedObjectId;
            }
            // The filter bit comes only from the caller's flag, never from the delegate's shape.
            if (isPmiFilterMethod)
            {
                retVal |= EvalMethodAttributes.IsPmiFilterMethod;
            }
            return retVal;
        }
    }
}
