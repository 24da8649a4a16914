/*
 * The outcome of a delete: success, or no object to delete.
 */
namespace Sydavan.Client {

   public enum DeleteResult {
      Success = 0,
      ObjectNoExist = 1
   }
}
