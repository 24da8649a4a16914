// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): flags of the native
// read call.
namespace Sydavan.Client {

   internal enum FlagsStateServer : uint {
      /// <summary>
      /// The read's return value is the key length.
      /// </summary>
      SOSSLIB_FLAG_KEYLEN = 0x1,
      /// <summary>
      /// The grid holds another version than the one asked for.
      /// </summary>
      SOSSLIB_FLAG_VERSION_OUTDATED = 0x2
   }
}
