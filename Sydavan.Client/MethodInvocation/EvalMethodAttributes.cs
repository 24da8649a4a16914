/*
 * Flags describing an evaluation method. TargetIsTypedObjectId (0x18) includes the
 * TargetIsObjectId bit 0x08, so a TargetIsObjectId test is also true for typed ids.
 */
using System;

namespace Sydavan.Client.MethodInvocation
{
    [Flags]
    enum EvalMethodAttributes
    {
        None = 0x00, 
        NonVoidReturn = 0x01,
        RequiresEvalArgParamter = 0x02,
        RequiresLocalInit = 0x04,
        TargetIsObjectId = 0x08,
        TargetIsTypedObjectId = 0x18,
        IsPmiFilterMethod = 0x20,
    };
}
