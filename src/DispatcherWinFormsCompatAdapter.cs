/*
 * Forwards each ISynchronizeInvoke member to the wrapped Dispatcher. InvokeRequired asks
 * CheckAccess, Invoke runs the delegate on the dispatcher's thread and waits for it, and
 * BeginInvoke and EndInvoke pair through a Task that carries the delegate's return value.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GaldaRia
{
    /// <summary>
    /// ISynchronizeInvoke over a WPF Dispatcher, so that the dialer raises its events on the window's thread.
    /// </summary>
    public class DispatcherWinFormsCompatAdapter : ISynchronizeInvoke
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherWinFormsCompatAdapter(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public bool InvokeRequired => !_dispatcher.CheckAccess();

        public object Invoke(Delegate method, object[] args)
        {
            return _dispatcher.Invoke(method, args);
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            DispatcherOperation operation = _dispatcher.BeginInvoke(method, args);
            // DispatcherOperation.Task carries no result of its own, so this continuation reads
            // operation.Result once the operation has finished. The resulting Task<object> serves
            // as the IAsyncResult.
            return operation.Task.ContinueWith(task => operation.Result);
        }

        public object EndInvoke(IAsyncResult result)
        {
            // Accepts only an IAsyncResult made by BeginInvoke above, because of the cast. Result
            // blocks until the delegate has run.
            return ((Task<object>)result).Result;
        }
    }
}
