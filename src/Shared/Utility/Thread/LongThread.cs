using System;

namespace Shared.Utility.Thread
{
    public static class LongThread
    {
        /// <summary>
        /// Runs the action on a named background thread, which does not keep the process alive.
        /// </summary>
        public static System.Threading.Thread Run(Action action, string name)
        {
            var thread = new System.Threading.Thread(() => action()) {IsBackground = true, Name = name};
            thread.Start();
            return thread;
        }
    }
}
