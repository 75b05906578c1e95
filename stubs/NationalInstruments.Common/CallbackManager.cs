/*
 * Stand-in for the NationalInstruments common library's callback manager: event handlers kept
 * under string keys and raised either directly or posted to the synchronization context that was
 * current when the manager was created.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NationalInstruments
{
    /// <summary>
    /// Handlers are kept under string keys and raised in process. SynchronizeCallbacks is stored
    /// but never read, so RaiseGenericEventAsync posts to the creating thread's context whenever
    /// one existed, unlike the library, where that flag decides whether callbacks are marshaled.
    /// </summary>
    public interface ISupportSynchronizationContext
    {
        bool SynchronizeCallbacks { get; set; }
    }

    public sealed class CallbackManager : IDisposable
    {
        private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public bool SynchronizeCallbacks { get; set; }

        public void AddEventHandler(string key, Delegate handler)
        {
            lock (_handlers)
            {
                Delegate existing;
                _handlers.TryGetValue(key, out existing);
                _handlers[key] = Delegate.Combine(existing, handler);
            }
        }

        public void RemoveEventHandler(string key, Delegate handler)
        {
            lock (_handlers)
            {
                Delegate existing;
                if (_handlers.TryGetValue(key, out existing))
                {
                    existing = Delegate.Remove(existing, handler);
                    if (existing == null)
                        _handlers.Remove(key);
                    else
                        _handlers[key] = existing;
                }
            }
        }

        public int GetHandlerCount(string key)
        {
            lock (_handlers)
            {
                Delegate existing;
                return _handlers.TryGetValue(key, out existing) ? existing.GetInvocationList().Length : 0;
            }
        }

        public void RaiseGenericEvent<TEventArgs>(string key, object sender, TEventArgs e) where TEventArgs : EventArgs
        {
            EventHandler<TEventArgs> handler;
            lock (_handlers)
            {
                Delegate existing;
                _handlers.TryGetValue(key, out existing);
                handler = existing as EventHandler<TEventArgs>;
            }
            if (handler != null)
                handler(sender, e);
        }

        public void RaiseGenericEventAsync<TEventArgs>(string key, object sender, TEventArgs e) where TEventArgs : EventArgs
        {
            if (_context == null)
                RaiseGenericEvent(key, sender, e);
            else
                _context.Post(delegate { RaiseGenericEvent(key, sender, e); }, null);
        }

        public void Dispose()
        {
            lock (_handlers)
            {
                _handlers.Clear();
            }
        }
    }
}
