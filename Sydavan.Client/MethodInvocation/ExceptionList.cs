using System;
using System.Collections.Generic;

namespace Sydavan.Client.MethodInvocation
{
  /// <summary>
  /// Internal place holder object used for communicating back exceptions from the go GridWorker to the actual waiting main thread
  /// </summary>
  [Serializable()]
  internal class ExceptionList : List<Exception>
  {
    /// <summary>
    /// This list is serialized so that exceptions from grid workers can be stored and read back by
    /// the waiting caller.
    /// </summary>
    public ExceptionList():base() {}
  }
}
