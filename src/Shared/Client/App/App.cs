using System;
using System.Threading;
using Shared.Client.Logic;
using Shared.Client.Service;

namespace Shared.Client.App
{
    /// <summary>
    /// Runs the UI listener and the client logic until Dispose or the action center's quit event.
    /// </summary>
    public class App : IDisposable
    {
        private readonly LogicFactory _logicFactory;
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private readonly ManualResetEvent _exit = new ManualResetEvent(false);

        /// <param name="serviceListenerFactory">null for no UI listener</param>
        public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
        {
            _logicFactory = logicFactory;
            _serviceListenerFactory = serviceListenerFactory;
        }

        public void RunUntilExit()
        {
            _logicFactory.ActionCenter.OnQuit += Dispose;
            var listener = _serviceListenerFactory?.CreateServiceListener();
            try
            {
                listener?.Start();
                var logic = _logicFactory.Create();
                logic.Start();
                _exit.WaitOne();
                logic.Stop();
            }
            finally
            {
                _logicFactory.ActionCenter.OnQuit -= Dispose;
                listener?.Dispose(true);
            }
        }

        /// <summary>
        /// Ends RunUntilExit; a second call does nothing more.
        /// </summary>
        public void Dispose()
        {
            _exit.Set();
        }
    }
}
