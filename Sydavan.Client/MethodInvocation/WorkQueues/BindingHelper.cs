/*
 * Picks and creates the closed generic work-queue type that fits the shape of an eval delegate.
 * GetEvalMethodAttributes turns the delegate type into flags: Action versus Func, whether there is
 * an EvalArgs parameter, and whether the first argument is a CachedObjectId or a direct subclass
 * of it. Each Get...QueueFor method maps those flags to an open queue type and reorders the
 * delegate's type arguments to fit that type's parameters. It then closes the type with
 * MakeGenericType, caches it by delegate type and creates it through Activator with the caller's
 * arguments. The eval methods share one cache, and the single-object methods share another.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    /// <summary>
    /// Usages of generic methods in the work queue implementations use Refection/Activation.
    /// The impl for all of the methods is generic, but there are various combinations of
    /// the type paramters that need to be accounted for. So, there are methods in here that
    /// map between some generic parameters and the real type of the Work queues.
    /// </summary>
    internal static class BindingHelper
    {
        /// <summary>
        /// Helper method to compile to make sure that all of the method calls are properly
        /// used.
        /// </summary>
        private static void Test()
        {
            Func<NamedCache, int, EvalArgs, int> evalMethodWithResult = (nc, i, ea) => i;
            Func<int, int, int> mergeMethod = (i, j) => i + j;
            // evalMethodWithResult is Func<NamedCache,int,EvalArgs,int>, so it gets the
            // NonVoidReturn and RequiresEvalArgParamter flags and builds
            // EvalAndMergeWithArgsWorkQueue<NamedCache,int,int>.
            InvokeWorkQueue queue = GetEvalAndMergeQueueFor(234, 0xDEAD, evalMethodWithResult, mergeMethod, "MyCallbackState");

            WorkItem workItem = queue.CreateWorkItem(new StateServerKey(Guid.NewGuid()), default(Nullable<int>));

            Func<CachedObjectId<string>, int, EvalArgs, int> evalWithStringTarget = (id, i, ea) => i;
            // If CachedObjectId<string> derives directly from CachedObjectId, this adds
            // TargetIsTypedObjectId and builds
            // EvalAndMergeWithArgsNoDeserializeWorkQueue<CachedObjectId<string>,string,int,int>.
            queue = GetEvalAndMergeQueueFor(234, 0xDEAD, evalWithStringTarget, mergeMethod, "MyCallbackState");
        }

        public static EvalWorkQueue GetEvalQueueFor (uint contextId, 
                                                     object paramObject,
                                                     Delegate evalMethod,
                                                     object callbackState)
        {
            Type queueType;
            // The lookup and the store each hold the lock only briefly, and the type is built
            // outside the lock. Two threads may build the same type, and the later store writes
            // the same closed type.
            lock(evalMethodToEvalQueueType)
            {                
                evalMethodToEvalQueueType.TryGetValue(evalMethod.GetType(), out queueType);
            } 
            if(queueType == null)
            {
                // These are the Action's own type arguments. For example,
                // Action<NamedCache,int,EvalArgs> gives {NamedCache,int,EvalArgs} before trimming.
                Type[] typeArgs = evalMethod.GetType().GetGenericArguments();
                Type typeToCreate;
                Type targetEntityType = null;

                EvalMethodAttributes methodAttributes = GetEvalMethodAttributes(evalMethod);
                switch(methodAttributes)
                {
                    case EvalMethodAttributes.None:
                        typeToCreate = typeof(Generic.EvalWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter:
                        typeToCreate = typeof(Generic.EvalWithArgsWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.EvalNoDeserializeWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.TargetIsTypedObjectId:
                        // The entity type comes from the target's own first generic argument, so a
                        // target of CachedObjectId<string> gives string.
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.EvalNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.EvalWithArgsNoDeserializeWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.EvalWithArgsNoDeserializeWorkQueue<,,>);
                        break;

                    default:
                        throw new NotSupportedException("Eval methods of type " + evalMethod.GetType().FullName + " with attributes " + methodAttributes.ToString() + " are not supported"); 
                }

                if((methodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    // EvalArgs is last on a three-argument Action, so keeping the first two
                    // removes it: {NamedCache,int,EvalArgs} becomes {NamedCache,int}.
                    typeArgs = new Type[]{typeArgs[0], typeArgs[1]};
                }

                // This step runs after the EvalArgs trim, so the entity type is inserted into the
                // already trimmed array. {CachedObjectId<string>,int} becomes
                // {CachedObjectId<string>,string,int}.
                if ((methodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    typeArgs = new Type[] { typeArgs[0], targetEntityType, typeArgs[1] };
                }

                queueType = typeToCreate.MakeGenericType (typeArgs);

                lock(evalMethodToEvalQueueType)
                {
                    evalMethodToEvalQueueType[evalMethod.GetType()] = queueType;
                }
            }

            // Activator needs a queue constructor that takes these four arguments in this order.
            // If there is none, CreateInstance throws MissingMethodException.
            return (EvalWorkQueue)Activator.CreateInstance (queueType, contextId, paramObject, evalMethod, callbackState);
        }

        public static EvalAndMergeWorkQueue GetEvalAndMergeQueueFor(uint contextId, 
                                                                                object paramObject,
                                                                                Delegate evalMethod,
                                                                                Delegate mergeMethod,
                                                                                object callbackState)
        {
            Type queueType;
            // This cache is shared with GetEvalQueueFor. A Func type always carries NonVoidReturn
            // and an Action type never does, so each delegate type fits only one of the two
            // switches.
            lock(evalMethodToEvalQueueType)
            {                
                evalMethodToEvalQueueType.TryGetValue(evalMethod.GetType(), out queueType);
            } 
            if(queueType == null)
            {
                Type[] typeArgs = evalMethod.GetType().GetGenericArguments();
                Type typeToCreate;
                Type targetEntityType = null;

                EvalMethodAttributes methodAttributes = GetEvalMethodAttributes(evalMethod);
                // Every case includes NonVoidReturn, so an Action delegate always reaches the
                // default branch and throws.
                switch(methodAttributes)
                {
                    case EvalMethodAttributes.NonVoidReturn:
                        typeToCreate = typeof(Generic.EvalAndMergeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter:
                        typeToCreate = typeof(Generic.EvalAndMergeWithArgsWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.EvalAndMergeNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.EvalAndMergeNoDeserializeWorkQueue<,,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.EvalAndMergeWithArgsNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.EvalAndMergeWithArgsNoDeserializeWorkQueue<,,,>);
                        break;

                    default:
                        throw new NotSupportedException("Eval methods of type " + evalMethod.GetType().FullName + " with attributes " + methodAttributes.ToString() + " are not supported"); 
                }

                if((methodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    // A Func carries its return type last, so dropping index 2 removes EvalArgs
                    // and keeps the result type: Func<NamedCache,int,EvalArgs,int> becomes
                    // {NamedCache,int,int}.
                    typeArgs = new Type[]{typeArgs[0], typeArgs[1], typeArgs[3]};
                }

                if ((methodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    // The entity type goes second and the result type stays last, which gives the
                    // four arguments the four-parameter queue types expect.
                    typeArgs = new Type[] { typeArgs[0], targetEntityType, typeArgs[1], typeArgs[2] };
                }

                queueType = typeToCreate.MakeGenericType (typeArgs);

                lock(evalMethodToEvalQueueType)
                {
                    evalMethodToEvalQueueType[evalMethod.GetType()] = queueType;
                }
            }

            // The merge delegate is passed as the extra fourth constructor argument, ahead of
            // callbackState.
            return (EvalAndMergeWorkQueue)Activator.CreateInstance (queueType, contextId, paramObject, evalMethod, mergeMethod, callbackState);
        }

        public static SingleObjectNoResultWorkQueue GetSingleObjectNoResultQueueFor (uint contextId, 
                                                                                object paramObject,
                                                                                Delegate evalMethod,
                                                                                object callbackState)
        {
            Type queueType;
            // This cache belongs to the single-object methods and is kept apart from the eval
            // cache. The same delegate type maps to a different queue family here.
            lock(singleObjectMethodToSingleObjectQueueType)
            {                
                singleObjectMethodToSingleObjectQueueType.TryGetValue(evalMethod.GetType(), out queueType);
            } 
            if(queueType == null)
            {
                Type[] typeArgs = evalMethod.GetType().GetGenericArguments();
                Type typeToCreate;
                Type targetEntityType = null;

                EvalMethodAttributes methodAttributes = GetEvalMethodAttributes(evalMethod);
                // The shapes match GetEvalQueueFor, Action only, but each maps to a
                // SingleObjectNoResult queue type, and no flag set that includes NonVoidReturn has
                // a case.
                switch(methodAttributes)
                {
                    case EvalMethodAttributes.None:
                        typeToCreate = typeof(Generic.SingleObjectNoResultWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter:
                        typeToCreate = typeof(Generic.SingleObjectNoResultWithArgsWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.SingleObjectNoResultNoDeserializeWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.SingleObjectNoResultNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.SingleObjectNoResultWithArgsNoDeserializeWorkQueue<,>);
                        break;
                    case EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.SingleObjectNoResultWithArgsNoDeserializeWorkQueue<,,>);
                        break;

                    default:
                        throw new NotSupportedException("Eval methods of type " + evalMethod.GetType().FullName + " with attributes " + methodAttributes.ToString() + " are not supported"); 
                }

                if((methodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    // Example: Action<NamedCache,int,EvalArgs> becomes {NamedCache,int}, and then
                    // SingleObjectNoResultWithArgsWorkQueue<NamedCache,int>.
                    typeArgs = new Type[]{typeArgs[0], typeArgs[1]};
                }

                if ((methodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    // Example: with a typed target, {CachedObjectId<string>,int} becomes
                    // {CachedObjectId<string>,string,int} for the three-parameter queue type.
                    typeArgs = new Type[] { typeArgs[0], targetEntityType, typeArgs[1] };
                }

                queueType = typeToCreate.MakeGenericType (typeArgs);

                lock(singleObjectMethodToSingleObjectQueueType)
                {
                    singleObjectMethodToSingleObjectQueueType[evalMethod.GetType()] = queueType;
                }
            }

            return (SingleObjectNoResultWorkQueue)Activator.CreateInstance (queueType, contextId, paramObject, evalMethod, callbackState);
        }

        public static SingleObjectWithResultWorkQueue GetSingleObjectWithResultQueueFor(uint contextId, 
                                                                                object paramObject,
                                                                                Delegate evalMethod,
                                                                                object callbackState)
        {
            Type queueType;
            lock(singleObjectMethodToSingleObjectQueueType)
            {                
                singleObjectMethodToSingleObjectQueueType.TryGetValue(evalMethod.GetType(), out queueType);
            } 
            if(queueType == null)
            {
                Type[] typeArgs = evalMethod.GetType().GetGenericArguments();
                Type typeToCreate;
                Type targetEntityType = null;

                EvalMethodAttributes methodAttributes = GetEvalMethodAttributes(evalMethod);
                // Every case requires NonVoidReturn, so only Func delegates are accepted, which
                // mirrors the no-result method above.
                switch(methodAttributes)
                {
                    case EvalMethodAttributes.NonVoidReturn:
                        typeToCreate = typeof(Generic.SingleObjectWithResultWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter:
                        typeToCreate = typeof(Generic.SingleObjectWithResultWithArgsWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.SingleObjectWithResultNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.SingleObjectWithResultNoDeserializeWorkQueue<,,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsObjectId:
                        typeToCreate = typeof(Generic.SingleObjectWithResultWithArgsNoDeserializeWorkQueue<,,>);
                        break;
                    case EvalMethodAttributes.NonVoidReturn | EvalMethodAttributes.RequiresEvalArgParamter | EvalMethodAttributes.TargetIsTypedObjectId:
                        targetEntityType = typeArgs[0].GetGenericArguments()[0];
                        typeToCreate = typeof(Generic.SingleObjectWithResultWithArgsNoDeserializeWorkQueue<,,,>);
                        break;

                    default:
                        throw new NotSupportedException("Eval methods of type " + evalMethod.GetType().FullName + " with attributes " + methodAttributes.ToString() + " are not supported"); 
                }

                if((methodAttributes & EvalMethodAttributes.RequiresEvalArgParamter) != 0)
                {
                    // Example: Func<NamedCache,int,EvalArgs,string> becomes
                    // {NamedCache,int,string}, so the result type stays last.
                    typeArgs = new Type[]{typeArgs[0], typeArgs[1], typeArgs[3]};
                }

                if ((methodAttributes & EvalMethodAttributes.TargetIsTypedObjectId) == EvalMethodAttributes.TargetIsTypedObjectId)
                {
                    typeArgs = new Type[] { typeArgs[0], targetEntityType, typeArgs[1], typeArgs[2] };
                }

                queueType = typeToCreate.MakeGenericType (typeArgs);

                lock(singleObjectMethodToSingleObjectQueueType)
                {
                    singleObjectMethodToSingleObjectQueueType[evalMethod.GetType()] = queueType;
                }
            }

            // The constructor arguments are the same as for the no-result queues; no merge
            // delegate is involved.
            return (SingleObjectWithResultWorkQueue)Activator.CreateInstance (queueType, contextId, paramObject, evalMethod, callbackState);
        }

        private static EvalMethodAttributes GetEvalMethodAttributes (Delegate evalMethod)
        {
            // The classification depends on the delegate's generic type alone. The Name check
            // relies on the backtick arity suffix of generic type names, so the non-generic
            // Action, named "Action", and any other delegate type both throw.
            Type delegateType = evalMethod.GetType();
            Type[] typeArgs = delegateType.GetGenericArguments();
            EvalMethodAttributes attributes = EvalMethodAttributes.None;
            if (delegateType.Name.StartsWith ("Action`"))
            {
                // Three type arguments on an Action, or four on a Func counting its return type,
                // mean three parameters, and the last one is taken as EvalArgs. Other counts get
                // no EvalArgs flag.
                if (typeArgs.Length == 3)
	            {
                    attributes |= EvalMethodAttributes.RequiresEvalArgParamter;
	            }
            }
            else if (delegateType.Name.StartsWith ("Func`"))
            {
                attributes |= EvalMethodAttributes.NonVoidReturn;
                if (typeArgs.Length == 4)
                {
                    attributes |= EvalMethodAttributes.RequiresEvalArgParamter;
                }
            }
            else
            {
                throw new NotSupportedException ("Delegate type " + delegateType.Name + " is not supported in Invoke operations.");
            }

            // The exact CachedObjectId type marks an untyped id, and a type whose direct base is
            // CachedObjectId marks a typed one. A deeper subclass, or any other first argument,
            // adds neither flag.
            if (typeArgs[0] == typeof (CachedObjectId))
            {
                attributes |= EvalMethodAttributes.TargetIsObjectId;
            }
            else if(typeArgs[0].BaseType == typeof(CachedObjectId))
            {
                attributes |= EvalMethodAttributes.TargetIsTypedObjectId;
            }
            return attributes;
        }

        // Keyed by delegate type, which alone decides the queue type.
        private static Dictionary<Type, Type> evalMethodToEvalQueueType = new Dictionary<Type, Type>();
        /// <summary>
        /// Serves only the two single-object methods, so a delegate type can have one entry here
        /// and another entry in evalMethodToEvalQueueType.
        /// </summary>
        private static Dictionary<Type, Type> singleObjectMethodToSingleObjectQueueType = new Dictionary<Type, Type>();
    }
}
