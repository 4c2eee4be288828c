using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Base of the actions. Its public properties, but for those marked JsonIgnore, are what a UI
    /// is shown; Settled is signalled by an answer or a cancel.
    /// </summary>
    public abstract class UiAction : IAction
    {
        private readonly ManualResetEvent _settled = new ManualResetEvent(false);

        [JsonIgnore]
        public int Id { get; set; }

        [JsonIgnore]
        public bool Answered { get; private set; }

        [JsonIgnore]
        public WaitHandle Settled => _settled;

        public event Action OnCancel;

        public event Action OnAnswer;

        public void Cancel()
        {
            _settled.Set();
            OnCancel?.Invoke();
        }

        public void Answer(IDictionary<string, string> fields)
        {
            foreach (var field in fields ?? new Dictionary<string, string>())
            {
                var property = GetType().GetProperty(field.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property?.PropertyType == typeof(string) && property.GetSetMethod() != null)
                {
                    property.SetValue(this, field.Value);
                }
            }
            Answered = true;
            _settled.Set();
            OnAnswer?.Invoke();
        }
    }
}
