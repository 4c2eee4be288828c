using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// A request shown to the user until it is answered or cancelled. An answer fills the
    /// action's public string properties of the same names.
    /// </summary>
    public interface IAction
    {
        int Id { get; set; }

        event Action OnCancel;

        event Action OnAnswer;

        void Cancel();

        void Answer(IDictionary<string, string> fields);
    }

    /// <summary>
    /// The side of the action center that the client logic uses.
    /// </summary>
    public interface IActionCenterProvider
    {
        void RequestNewInput(IAction action);

        void RemoveRequest(IAction action, bool silent = false);

        bool HasPendingVersionUpdate { get; set; }
    }

    /// <summary>
    /// The side of the action center that a live app (a connected UI) uses.
    /// </summary>
    public interface IActionCenterConsumer
    {
        ClientType ClientType { get; }

        IList<IAction> PendingActions { get; }

        bool HasPendingVersionUpdate { get; }

        event Action<IAction> OnActionAdded;

        event Action<IAction> OnActionRemoved;

        event Action OnStateChanged;

        bool Answer(int id, IDictionary<string, string> fields);

        bool Cancel(int id);

        bool Shortcut(string name);

        void ConnectionLost(bool quitOnConnectionLost);
    }
}
