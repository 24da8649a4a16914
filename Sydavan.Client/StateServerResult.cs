namespace Sydavan.Client {

   /// <summary>
   /// Status of a grid call. Names in one group are the same value.
   /// </summary>
   public enum StateServerResult {
      FAILURE = -115,
      OK = 0,
      Success = OK,
      NO_ERROR = OK,
      SUCCESS = OK,
      RESULT_SUCCESS = OK,
      NotFound = -109,
      NOT_FOUND = NotFound,
      ObjectNotFound = NotFound,
      ObjectNoExist = NotFound,
      Locked = -112,
      IsLocked = Locked,
      ObjectLocked = Locked,
      Removed = -121,
      NodeNotOwned = -122
   }
}
