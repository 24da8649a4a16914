using System;
using System.Collections.Generic;
using System.Threading;

namespace Sydavan.Client.MethodInvocation
{
  /// <summary>
  /// Singleton that keeps invocation grid entries from expiring by re-reading their metadata on a
  /// timer. The timer stops itself once no grids are loaded, and RunKeepAliveAgent starts it again.
  /// </summary>
  internal class InvocationGridKeepAliveAgent
  {
    // Refreshes grids at 85% of linger time intervals.
    private static TimeSpan refreshPeriod = TimeSpan.FromSeconds(InvocationGridBuilder.MinLingerTime.TotalSeconds * .85);

    private Timer _timer;

    private static InvocationGridKeepAliveAgent _keepAliveAgent = null;

    public static void RunKeepAliveAgent()
    {
      // CompareExchange makes sure that racing callers all end up locking the same instance, even
      // if several of them construct one.
      if (_keepAliveAgent == null)
        Interlocked.CompareExchange(ref _keepAliveAgent, new InvocationGridKeepAliveAgent(), null);

      lock (_keepAliveAgent)
      {
        // Holding the lock means the timer is created only once, and it is not created while the
        // callback is disposing it.
        if (_keepAliveAgent._timer == null)
        {
          _keepAliveAgent._timer = new Timer(_keepAliveAgent.RefreshInvocationGrids, null, refreshPeriod, refreshPeriod);
        }
      }
    }

    public static void StopKeepAliveAgent()
    {
      if (_keepAliveAgent == null)
        return;

      lock (_keepAliveAgent)
      {
        if (_keepAliveAgent._timer != null)
          _keepAliveAgent._timer.Dispose();
        _keepAliveAgent._timer = null;
      }
    }

    private InvocationGridKeepAliveAgent()
    {
      
    }

    private void RefreshInvocationGrids(Object ignore)
    {
      IList<InvocationGrid> grids;

      // Check synchronously whether any grids are loaded.
      lock (this)
      {
        grids = InvocationGrid.LoadedInvocationGrids;

        // If there are no grids loaded, then there's no need for the timer any longer
        if (grids.Count == 0)
        {
          if (_timer != null)
            _timer.Dispose();
          _timer = null;
          return;
        }
      }
      
      // Minor performance optimization: passing in as a variable, rather than
      // constructing each time on the stack; saves some instruction time.
      ReadOptions options = ReadOptions.MetadataOnly;

      foreach (InvocationGrid grid in InvocationGrid.LoadedInvocationGrids)
      {        
        StateServerKey key = default(StateServerKey);

        try
        {
          // Retrieve all the keys in the grid and retrieve the metadata for all entries.
          // If all is fine, nothing will be returned. If the grid IG object was removed in the middle, a ObjectNotFoundException will be thrown.
          // In that case, check if the grid was bound with an alternate key. If not, it must have been removed, so unload the grid.

          foreach (StateServerKey gridKey in grid.GetKeys())
          {
            key = gridKey;

            // Retrieves the metadata. This will update the batch's access time and, if any GDW item is stale, as side effect
            // GDW will also send an Update notification.
            using (InvokeObjectAccessor accessor = new InvokeObjectAccessor(gridKey, grid.LingerTime, false, null, null))
            {
              accessor.ReadMetadata(options); // we're not interested in the object's content, just its metadata.
            }
          }
        }
        catch (ObjectNotFoundException)
        {
          // The key is the last one read before the throw. The grid is unloaded only when it was
          // the grid's own key that went missing. Failures during unload are swallowed so the
          // remaining grids are still refreshed.
          try
          {
            if (grid.GridKey.Equals(key))
            {
              grid.Unload();
            }
          }
          catch
          {
          }
        }
        catch (Exception)
        {
          // ignore - we'll try again next time
        }
      }
    }
  }
}
