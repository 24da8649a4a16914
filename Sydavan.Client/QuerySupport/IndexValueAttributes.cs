/*
 * Flag set for index values; Hashed is its only defined flag.
 */
using System;

namespace Sydavan.Client.QuerySupport
{
    [Flags]
    enum IndexValueAttributes
    {
        None = 0,
        Hashed = 1
    }
}
