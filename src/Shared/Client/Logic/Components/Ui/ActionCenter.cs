using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Keeps the pending actions, numbered from 1 up, and tells every live app of each change.
    /// An answer or a cancel from a UI takes the action out of the pending list.
    /// </summary>
    public class ActionCenter : IActionCenterProvider, IActionCenterConsumer
    {
        private readonly object _lock = new object();
        private readonly List<IAction> _pending = new List<IAction>();
        private int _lastId;
        private bool _hasPendingVersionUpdate;

        public ActionCenter(BasicShortcutHandler shortcutHandler, ClientType clientType)
        {
            ShortcutHandler = shortcutHandler;
            ClientType = clientType;
        }

        public BasicShortcutHandler ShortcutHandler { get; }

        public ClientType ClientType { get; }

        public event Action<IAction> OnActionAdded;

        public event Action<IAction> OnActionRemoved;

        public event Action OnStateChanged;

        /// <summary>
        /// Raised when a live app that quits on connection loss has ended.
        /// </summary>
        public event Action OnQuit;

        public IList<IAction> PendingActions
        {
            get
            {
                lock (_lock)
                {
                    // This returns a copy, so callers can enumerate it without the lock while
                    // other threads add or remove actions.
                    return _pending.ToList();
                }
            }
        }

        public bool HasPendingVersionUpdate
        {
            get => _hasPendingVersionUpdate;
            set
            {
                // This is not locked, and it raises OnStateChanged on every set, even when the
                // value is unchanged.
                _hasPendingVersionUpdate = value;
                OnStateChanged?.Invoke();
            }
        }

        public void RequestNewInput(IAction action)
        {
            lock (_lock)
            {
                // Ids are assigned under the lock, so concurrent requests never share an id. The
                // first action gets 1.
                action.Id = ++_lastId;
                _pending.Add(action);
            }
            // The event is raised outside the lock, so handlers run without holding it.
            OnActionAdded?.Invoke(action);
        }

        /// <summary>
        /// A silent removal does not tell the live apps.
        /// </summary>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            bool removed;
            lock (_lock)
            {
                removed = _pending.Remove(action);
            }
            // An action that is no longer pending, for example one already answered, raises
            // nothing.
            if (removed && !silent)
            {
                OnActionRemoved?.Invoke(action);
            }
        }

        public bool Answer(int id, IDictionary<string, string> fields)
        {
            // The action leaves the pending list, and the apps are told, before its Answer runs.
            // An unknown id returns false.
            var action = Take(id);
            action?.Answer(fields);
            return action != null;
        }

        public bool Cancel(int id)
        {
            var action = Take(id);
            action?.Cancel();
            return action != null;
        }

        public bool Shortcut(string name)
        {
            return ShortcutHandler.Handle(name);
        }

        public void ConnectionLost(bool quitOnConnectionLost)
        {
            // When quitOnConnectionLost is false, a lost connection has no effect here.
            if (quitOnConnectionLost)
            {
                OnQuit?.Invoke();
            }
        }

        private IAction Take(int id)
        {
            var action = PendingActions.FirstOrDefault(a => a.Id == id);
            if (action != null)
            {
                RemoveRequest(action);
            }
            return action;
        }
    }

    /// <summary>
    /// Named commands a UI may send, such as "signOut".
    /// </summary>
    public class BasicShortcutHandler
    {
        private readonly ConcurrentDictionary<string, Action> _handlers = new ConcurrentDictionary<string, Action>();

        public void Register(string name, Action handler)
        {
            // Registering a name again replaces the earlier handler.
            _handlers[name] = handler;
        }

        public bool Handle(string name)
        {
            // A null or unregistered name is logged and returns false. Exceptions from a handler
            // reach the caller.
            if (name != null && _handlers.TryGetValue(name, out var handler))
            {
                handler();
                return true;
            }
            Log.Warn($"No handler for shortcut '{name}'");
            return false;
        }
    }
}
