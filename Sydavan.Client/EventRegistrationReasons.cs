/*
 * Distinct bit flags recording why events are registered; several reasons combine with OR.
 */
using System;

namespace Sydavan.Client
{
    [Flags]
    enum EventRegistrationReasons
    {
        None = 0,
        ExplicitRegistration = 0x01,
        RegisteredEventHandlers = 0x02,
        MethodInvocation = 0x04,
        AsyncBackingStore = 0x08
    }
}
