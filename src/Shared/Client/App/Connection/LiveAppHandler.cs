using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// Turns UI connections into live apps. With quitOnConnectionLost only one live app is taken,
    /// and its end tells the action center to quit.
    /// </summary>
    public class LiveAppHandler
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly bool _quitOnConnectionLost;
        private readonly bool _logTraffic;
        private readonly List<LiveApp> _liveApps = new List<LiveApp>();
        private bool _disposed;

        public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool logTraffic)
        {
            _actionCenter = actionCenter;
            _quitOnConnectionLost = quitOnConnectionLost;
            _logTraffic = logTraffic;
        }

        /// <summary>
        /// Null when the connection is refused: after Dispose, or when a live app that quits on
        /// connection loss is already connected.
        /// </summary>
        public LiveApp CreateLiveApp(ITextMessageCommunication communication)
        {
            LiveApp liveApp;
            lock (_liveApps)
            {
                if (_disposed || (_quitOnConnectionLost && _liveApps.Count > 0))
                {
                    return null;
                }
                liveApp = new LiveApp(_actionCenter, communication, _logTraffic, Ended);
                _liveApps.Add(liveApp);
            }
            liveApp.Start();
            return liveApp;
        }

        public void Dispose(bool killConnections)
        {
            List<LiveApp> liveApps;
            lock (_liveApps)
            {
                _disposed = true;
                liveApps = _liveApps.ToList();
            }
            if (killConnections)
            {
                liveApps.ForEach(app => app.Close());
            }
        }

        private void Ended(LiveApp liveApp)
        {
            lock (_liveApps)
            {
                _liveApps.Remove(liveApp);
                if (_disposed)
                {
                    return;
                }
            }
            _actionCenter.ConnectionLost(_quitOnConnectionLost);
        }
    }

    /// <summary>
    /// One connected UI. It is sent "hello", the state and every pending action, then each change;
    /// it may answer or cancel an action, or send a shortcut. One JSON object per message.
    /// </summary>
    public class LiveApp
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly ITextMessageCommunication _communication;
        private readonly bool _logTraffic;
        private readonly Action<LiveApp> _ended;

        public LiveApp(IActionCenterConsumer actionCenter, ITextMessageCommunication communication, bool logTraffic, Action<LiveApp> ended)
        {
            _actionCenter = actionCenter;
            _communication = communication;
            _logTraffic = logTraffic;
            _ended = ended;
        }

        public void Start()
        {
            _actionCenter.OnActionAdded += SendAction;
            _actionCenter.OnActionRemoved += SendRemove;
            _actionCenter.OnStateChanged += SendState;
            Send(new JObject {["type"] = "hello", ["clientType"] = _actionCenter.ClientType.ToString()});
            if (_actionCenter.HasPendingVersionUpdate)
            {
                SendState();
            }
            foreach (var action in _actionCenter.PendingActions)
            {
                SendAction(action);
            }
            LongThread.Run(ReadLoop, "Live app");
        }

        public void Close()
        {
            _communication.Dispose();
        }

        private void ReadLoop()
        {
            string message;
            while ((message = _communication.Receive()) != null)
            {
                if (_logTraffic)
                {
                    Log.Debug($"UI -> {message}");
                }
                Handle(message);
            }
            _actionCenter.OnActionAdded -= SendAction;
            _actionCenter.OnActionRemoved -= SendRemove;
            _actionCenter.OnStateChanged -= SendState;
            _communication.Dispose();
            _ended(this);
        }

        private void Handle(string message)
        {
            try
            {
                var json = JObject.Parse(message);
                var id = json.Value<int?>("id") ?? 0;
                var handled = json.Value<string>("type") switch
                {
                    "answer" => _actionCenter.Answer(id, (json["data"] as JObject)?.Properties()
                        .ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString())),
                    "cancel" => _actionCenter.Cancel(id),
                    "shortcut" => _actionCenter.Shortcut(json.Value<string>("name")),
                    _ => false
                };
                if (!handled)
                {
                    Log.Warn($"Ignored UI message: {message}");
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException)
            {
                Log.Warn($"Ignored UI message that is not a JSON object: {message}");
            }
        }

        private void SendAction(IAction action)
        {
            Send(new JObject
            {
                ["type"] = "action", ["id"] = action.Id, ["name"] = action.GetType().Name,
                ["data"] = JObject.FromObject(action)
            });
        }

        private void SendRemove(IAction action)
        {
            Send(new JObject {["type"] = "remove", ["id"] = action.Id});
        }

        private void SendState()
        {
            Send(new JObject {["type"] = "state", ["pendingVersionUpdate"] = _actionCenter.HasPendingVersionUpdate});
        }

        private void Send(JObject message)
        {
            var text = message.ToString(Formatting.None);
            if (_logTraffic)
            {
                Log.Debug($"UI <- {text}");
            }
            try
            {
                _communication.Send(text);
            }
            catch (Exception e)
            {
                Log.Warn($"Unable to send to the UI: {e.Message}");
            }
        }
    }
}
