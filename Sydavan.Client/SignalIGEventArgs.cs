using System;
using System.ComponentModel;
using System.Security.Permissions;

namespace Sydavan.Client
{
	/// <summary>
	/// Represents the event arguments that will cause an invocation grid to leave dormancy if a ReadMiss occurs.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable()]
	public class SignalIGEventArgs : StateServerEventArgs
	{
		/// <summary>
		/// Constructor for SignalIGEventArgs
		/// </summary>
		/// <param name="message">Informational message passed as EventArgument on event publish</param>
		/// <param name="key">CachedObjectId that has triggered the Signal</param>
		/// <param name="eventCode">Should always be "ReadMiss" for Read failures</param>
		public SignalIGEventArgs(string message, StateServerKey key, StateServerEventCode eventCode)
		: base(key, eventCode)
		{
			// The message is kept separately from the base key and event code, and it stays
			// settable after construction.
			SignalIGMessage = message;
		}

		/// <summary>
		/// Gets or Sets the informational message associated with an IGSignaled event.
		/// </summary>
		public string SignalIGMessage { get; set; }
	}
}
