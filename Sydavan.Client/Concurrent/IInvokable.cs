/*
 * Evaluates an object with a parameter, and merges two partial results into one.
 */
namespace Sydavan.Client.Concurrent
{
    internal interface IInvokable<TObject, TParam, TResult>
    {
        TResult Eval(TObject toEval, TParam param);

        TResult Merge(TResult first, TResult second);
    }
}
