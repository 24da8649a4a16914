/*
 * Names three ways of counting an object's timeout, numbered 0 to 2.
 */
namespace Sydavan.Client {

   public enum TimeoutType {
      Relative = 0,
      AbsoluteFromCreate = 1,
      RelativeOnRead = 2
   }
}
