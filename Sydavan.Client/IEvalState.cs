/*
 * Exposes an evaluated object's key and lets evaluation set its disposition.
 */
namespace Sydavan.Client
{
    interface IEvalState
    {
        EvalObjectDisposition ObjectDisposition { get; set; }

        StateServerKey Key { get; }
    }
}
