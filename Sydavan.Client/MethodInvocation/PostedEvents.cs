/*
 * Fans events out to observers registered under unique positive keys and lets each subscription
 * remove itself once. Also serializes posted-event payloads, which are raw byte arrays written and
 * read verbatim.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Sydavan.Client.MethodInvocation
{
    internal sealed class EventSource : IObservable<Event>
    {
        private ConcurrentDictionary<long, IObserver<Event>> _observers = new ConcurrentDictionary<long, IObserver<Event>>();
        private long _nextSubscriptionKey;

        public IDisposable Subscribe(IObserver<Event> observer)
        {
            if (observer == null)
                throw new ArgumentNullException("observer");

            try
            {
                // Subscription is sequential, no need to put a lock:
                long newKey = Interlocked.Increment(ref _nextSubscriptionKey);
                // Keys start at 1, so a negative key means the counter wrapped past long.MaxValue.
                if (newKey < 0L)
                    throw new InvalidOperationException("Subscription overflow.");

                // The update factory runs only for a key already present, which is treated as an
                // error.
                _observers.AddOrUpdate(newKey, observer, (long key, IObserver<Event> existingSubscription) =>
                    {
                        throw new InvalidOperationException("Unexpected duplicate subscription key.");
                    });

                return new Subscription(this, newKey);
            }
            catch (Exception ex)
            {
                // Any failure is reported to the observer instead of thrown. The returned
                // disposable does nothing.
                observer.OnError(ex);
                return new EmptyDisposable();
            }
        }

        internal void OnNext(Event ev)
        {
            foreach (var observer in _observers.Values)
            {
                observer.OnNext(ev);
            }
        }

        internal void Unsubscribe(long subscriptionKey)
        {
            IObserver<Event> evtObserver;
            _observers.TryRemove(subscriptionKey, out evtObserver);
        }
    }

    internal class Subscription : IDisposable
    {
        private EventSource _eventSource;
        private long _subscriptionKey;

        internal Subscription(EventSource eventSource, long subscriptionKey)
        {
            _eventSource = eventSource;
            _subscriptionKey = subscriptionKey;
        }

        public void Dispose()
        {
            // Swapping in -1, which is never a real key, makes only the first Dispose unsubscribe;
            // repeat calls do nothing.
            long subscriptionKey = Interlocked.Exchange(ref _subscriptionKey, -1L);
            if (subscriptionKey != -1L)
            {
                _eventSource.Unsubscribe(subscriptionKey);
                _eventSource = null;
            }
        }
    }

    internal sealed class EmptyDisposable : IDisposable
    {
        public void Dispose() { }
    }

    internal static class PostedEventSerializer
    {
        public static void Serialize(Stream stream, object obj)
        {
            byte[] bytes = obj as byte[];
            // Only byte arrays are accepted; null or any other type throws.
            if (bytes == null)
            {
                throw new ArgumentNullException("obj");
            }
            stream.Write(bytes, 0, bytes.Length);
        }

        public static object Deserialize(Stream stream)
        {
            // The rest of the stream becomes the payload, however many reads it takes.
            MemoryStream bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }
    }
}
