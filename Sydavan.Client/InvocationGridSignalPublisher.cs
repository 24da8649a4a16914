using System;
using System.ComponentModel;
using System.Security.Permissions;

namespace Sydavan.Client
{
	/// <summary>
	/// Provides an event publication mechanism for the IGSignaled event that may be subscribed to
	/// in order to be notified of read misses.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable()]
	public static class InvocationGridSignalPublisher
	{
		/// <summary>
		/// Defines a delegate that may be subscribed to for the IGSignaled event.
		/// </summary>
		public static event EventHandler<SignalIGEventArgs> IGSignaled;

		/// <summary>
		/// Triggers the IGSignaled event.
		/// </summary>
		/// <param name="key">CachedObjectId that caused the signal.</param>
		/// <param name="eventCode">Should always be "ReadMiss"</param>
		public static void RaiseSignal(StateServerKey key, StateServerEventCode eventCode)
		{
			// Every signal carries this fixed message; the event code is passed through without
			// checking that it is ReadMiss.
			OnRaiseSignalEvent(new SignalIGEventArgs("Signal IG Meta Event triggered", key, eventCode));
		}

		/// <summary>
		/// Raises the IGSignaled event to its subscribers, if any.
		/// </summary>
		/// <param name="e"><see cref="SignalIGEventArgs"/> object containing metadata about which CachedObjectId to trigger the event on.</param>
		private static void OnRaiseSignalEvent(SignalIGEventArgs e)
		{
			// Copying the delegate to a local first means a subscriber removed on another thread
			// cannot make the null check pass and then fail at the call.
			EventHandler<SignalIGEventArgs> handler = IGSignaled;
			// The sender is always null because the publisher is static; handlers must use only
			// the event arguments.
			if (handler != null)
				handler(null, e);
		}
	}
}
