/*
 * Base exception for failed grid calls, keeping the grid's status code next to a message that
 * starts with the operation name and ends with the key. GetException turns a raw status into the
 * matching subclass; a code it does not list yields this base type, with a message from
 * DescribeCode. StatusCode is written to and read back from serialization data, so it is kept when
 * the exception is serialized and rebuilt.
 */
namespace Sydavan.Client {
   using System;
   using System.Runtime.Serialization;

   /// <summary>
   /// A grid operation failed. StatusCode is the grid's status: -108 the object exists, -109 it
   /// was not found, -110 a read-through load is pending, -112 it is locked, -115 the operation
   /// failed.
   /// </summary>
   [Serializable]
   public class StateServerException : Exception {

#region Constructors

      /// <summary>
      /// The message comes from DescribeCode; for example, -109 gives "The object was not found."
      /// </summary>
      public StateServerException(String op, Int32 code, String key)
         : this(op, code, key, DescribeCode(code)) {}

      public StateServerException(String op, Int32 code, String key, String message)
         : this(op, code, key, message, null) {}

      /// <summary>
      /// With op "Get", key "k" and message "M", FormatMessage gives "Get: M (key k)".
      /// </summary>
      public StateServerException(String op, Int32 code, String key, String message, Exception inner)
         : base(FormatMessage(op, key, message), inner) {
         StatusCode = code;
      }

      /// <summary>
      /// Reads the entry that GetObjectData stores under "StatusCode"; the two names must match.
      /// </summary>
      protected StateServerException(SerializationInfo info, StreamingContext context) : base(info, context) {
         StatusCode = info.GetInt32("StatusCode");
      }

#endregion

#region Public Members

      public Int32 StatusCode { get; private set; }

      public override void GetObjectData(SerializationInfo info, StreamingContext context) {
         base.GetObjectData(info, context);
         info.AddValue("StatusCode", StatusCode);
      }

      /// <summary>
      /// Maps a grid status code to the exception that reports it.
      /// </summary>
      public static StateServerException GetException(String op, Int32 code, String key) {
         // ObjectNotFoundException and ObjectLockedException are handed the code itself; the other
         // cases pass only op and key.
         switch (code) {
            case ObjectExistsException.Code:
               return new ObjectExistsException(op, key);
            case ObjectNotFoundException.Code:
               return new ObjectNotFoundException(op, code, key);
            // ReadThroughTimeoutException also uses -110, but a -110 status always maps to the
            // pending exception here.
            case ReadThroughPendingException.Code:
               return new ReadThroughPendingException(op, key);
            case ObjectLockedException.Code:
               return new ObjectLockedException(op, code, key);
            default:
               return new StateServerException(op, code, key);
         }
      }

#endregion

#region Private Methods

      private static String DescribeCode(Int32 code) {
         switch (code) {
            case ObjectExistsException.Code: return "The object already exists.";
            case ObjectNotFoundException.Code: return "The object was not found.";
            case ReadThroughPendingException.Code: return "A read-through load of the object is pending.";
            // -111 has no case in GetException, so it becomes a plain StateServerException with
            // this text.
            case -111: return "The object's version does not match the expected version.";
            case ObjectLockedException.Code: return "The object is locked.";
            default: return "The operation failed with status " + code + ".";
         }
      }

      /// <summary>
      /// A null op drops the prefix and a null key drops the suffix; with both null the message
      /// stands alone.
      /// </summary>
      private static String FormatMessage(String op, String key, String message) {
         String prefix = op == null ? "" : op + ": ";
         return key == null ? prefix + message : prefix + message + " (key " + key + ")";
      }

#endregion

   }
}
