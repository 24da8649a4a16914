/*
 * Gives a list of StateServerKey values its own type, adding no members.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace Sydavan.Client
{
  /// <summary>
  /// Hides the class from code-completion listings in the editor.
  /// </summary>
  [EditorBrowsable( EditorBrowsableState.Never )]
  class ActiveGridList : List<StateServerKey>
  {
  }
}
