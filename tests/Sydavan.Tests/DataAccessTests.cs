using System;
using System.Threading;
using Sydavan.Client;
using Xunit;

namespace Sydavan.Tests
{
    /// <summary>
    /// The data-access core through StringKeyDataAccessor, against the grid stand-in.
    /// </summary>
    public class DataAccessTests
    {
        private static uint NewAppId()
        {
            // A new name on every call, so each test asks for an id of its own.
            return StateServerKey.AppNameToId("DataAccessTests-" + Guid.NewGuid(), false);
        }

        [Fact]
        public void CreateReadUpdateDeleteOfAStringKeyedObject()
        {
            uint appId = NewAppId();
            using (var accessor = new StringKeyDataAccessor("order-1", appId, false))
            {
                accessor.Create(new CreateInfo(), "first");
                Assert.Equal("first", accessor.ReadObject());
                accessor.Update("second");
                // A second accessor on the same key and id reads the update, so the value lives in
                // the grid and not in the accessor.
                Assert.Equal("second", new StringKeyDataAccessor("order-1", appId, false).ReadObject());
                accessor.Delete();
                // After Delete, ReadObject(false) returns null while ReadObject(true) throws
                // ObjectNotFoundException. The flag chooses between the two.
                Assert.Null(accessor.ReadObject(false));
                Assert.Throws<ObjectNotFoundException>(() => accessor.ReadObject(true));
            }
        }

        [Fact]
        public void ASecondCreateFailsWithObjectExists()
        {
            uint appId = NewAppId();
            new StringKeyDataAccessor("k", appId, false).Create(new CreateInfo(), 1);
            var e = Assert.Throws<ObjectExistsException>(() => new StringKeyDataAccessor("k", appId, false).Create(new CreateInfo(), 2));
            // The grid's status for an existing object, -108, travels on the exception as
            // StatusCode.
            Assert.Equal(-108, e.StatusCode);
        }

        [Fact]
        public void ALockHeldByOneAccessorRefusesAnotherUntilReleased()
        {
            uint appId = NewAppId();
            var holder = new StringKeyDataAccessor("k", appId, false);
            var other = new StringKeyDataAccessor("k", appId, false);
            holder.Create(new CreateInfo(), 1);
            // The holder's lock refuses the other accessor both for locking and for updating,
            // until ReleaseLock. After that the other accessor locks with Success.
            holder.AcquireOrUpdateLock(true);
            Assert.True(holder.IsLocked);
            Assert.Throws<ObjectLockedException>(() => other.AcquireOrUpdateLock(true));
            Assert.Throws<ObjectLockedException>(() => other.Update(2));
            holder.ReleaseLock();
            Assert.Equal(StateServerResult.Success, other.AcquireOrUpdateLock(true));
        }

        [Fact]
        public void AnObjectPastItsTimeoutRaisesObjectExpiredAndIsGone()
        {
            uint appId = NewAppId();
            var expired = new ManualResetEventSlim();
            EventHandler<ObjectExpiredEventArgs> handler = (s, e) =>
            {
                // The event is static, so the handler filters on this test's app id and event code
                // and ignores other tests' objects.
                if (e.AppId == appId && e.EventCode == StateServerEventCode.ObjectExpired)
                    expired.Set();
            };
            DataAccessor.ObjectExpired += handler;
            // The app id is registered for events before the object is created. finally undoes
            // both the registration and the handler, even when the wait fails.
            StateServerKey.RegisterForEvents(appId);
            try
            {
                var accessor = new StringKeyDataAccessor("k", appId, false);
                accessor.Create(new CreateInfo { TimeoutTimeSpan = TimeSpan.FromSeconds(2) }, "v");
                // Ten seconds leaves a wide margin over the two-second timeout. The read that
                // follows is expected to find the object gone.
                Assert.True(expired.Wait(TimeSpan.FromSeconds(10)));
                Thread.Sleep(200);
                Assert.Null(accessor.ReadObject(false));
            }
            finally
            {
                StateServerKey.UnregisterForEvents(appId);
                DataAccessor.ObjectExpired -= handler;
            }
        }

        [Fact]
        public void ADependantIsRemovedWhenItsParentIsUpdated()
        {
            uint appId = NewAppId();
            var parent = new StringKeyDataAccessor("parent", appId, false);
            parent.Create(new CreateInfo(), "p");
            var child = new StringKeyDataAccessor("child", appId, false);
            // child depends on parent's key. Updating parent, and not only removing it, drops the
            // child, while parent keeps its new value.
            child.Create(new CreateInfo { Dependencies = new[] { parent.Key } }, "c");
            Assert.Equal("c", child.ReadObject(false));
            parent.Update("p2");
            Assert.Null(child.ReadObject(false));
            Assert.Equal("p2", parent.ReadObject(false));
        }
    }
}
