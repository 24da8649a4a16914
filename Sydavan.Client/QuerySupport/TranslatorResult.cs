using System;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// What the translator makes of a LINQ expression: the filter the grid evaluates, the
    /// transforms that run on the client afterwards, and the delegates of an invoke.
    /// </summary>
    internal class TranslatorResult
    {
        public IFilter Filter { get; set; }
        public Delegate ClientSideTransforms { get; set; }
        public bool IsCount { get; set; }
        public Delegate EvalMethod { get; set; }
        public Delegate MergeMethod { get; set; }
        public TimeSpan InvokeTimeout { get; set; }
        public Type InvokeParamType { get; set; }
        public object InvokeParam { get; set; }
        public bool IsPmiFilter { get; set; }
    }
}
