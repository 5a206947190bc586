// Plain stand-in for the Windows Remote Access Service that DotRas wraps (a host these machines lack):
// dialling, active connections and the connection watcher, with only the members GaldaRia calls.
// A dial reaches no network: it reports each state and then completes Connected.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    /// <summary>
    /// Empty in this stub, unlike DotRas, whose RasHandle wraps the native connection handle.
    /// </summary>
    public sealed class RasHandle
    {
    }

    /// <summary>
    /// Only seven states here, walked in declared order by the stub's dial. DotRas defines many
    /// more, including failure and disconnect states.
    /// </summary>
    public enum RasConnectionState
    {
        OpenPort,
        PortOpened,
        ConnectDevice,
        DeviceConnected,
        Authenticate,
        Authenticated,
        Connected
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state)
        {
            State = state;
        }

        public RasConnectionState State { get; }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DialCompletedEventArgs(Exception error, bool cancelled, bool connected)
            : base(error, cancelled, null)
        {
            Connected = connected;
        }

        /// <summary>
        /// Never set, so always false in this stub, whereas DotRas sets it when a dial times out.
        /// </summary>
        public bool TimedOut { get; }

        public bool Connected { get; }
    }

    public sealed class RasDialer
    {
        private readonly ManualResetEvent cancel = new ManualResetEvent(false);

        public string EntryName { get; set; }

        public string PhoneBookPath { get; set; }

        public NetworkCredential Credentials { get; set; }

        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public bool IsBusy { get; private set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        /// <summary>
        /// Returns the connection's handle at once and dials on a worker thread.
        /// </summary>
        public RasHandle DialAsync()
        {
            var phoneBook = new RasPhoneBook();
            phoneBook.Open(PhoneBookPath);
            if (!phoneBook.Entries.Contains(EntryName))
            {
                throw new ArgumentException($"The entry '{EntryName}' is not in the phone book {PhoneBookPath}.");
            }

            var handle = new RasHandle();
            cancel.Reset();
            IsBusy = true;
            ThreadPool.QueueUserWorkItem(state => Dial(handle));
            return handle;
        }

        public void DialAsyncCancel()
        {
            cancel.Set();
        }

        private void Dial(RasHandle handle)
        {
            foreach (RasConnectionState state in Enum.GetValues(typeof(RasConnectionState)))
            {
                if (cancel.WaitOne(200))
                {
                    Complete(new DialCompletedEventArgs(null, true, false));
                    return;
                }
                // Here a missing or blank user name fails at the Authenticated step with an
                // exception made locally. With DotRas, the refusal comes from the server.
                if (state == RasConnectionState.Authenticated && string.IsNullOrWhiteSpace(Credentials?.UserName))
                {
                    Complete(new DialCompletedEventArgs(new UnauthorizedAccessException("The server refused the user name and password."), false, false));
                    return;
                }
                Raise(StateChanged, new StateChangedEventArgs(state));
            }
            RasConnection.Add(new RasConnection(EntryName, handle));
            Complete(new DialCompletedEventArgs(null, false, true));
        }

        private void Complete(DialCompletedEventArgs e)
        {
            IsBusy = false;
            Raise(DialCompleted, e);
        }

        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler == null)
            {
                return;
            }
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(handler, new object[] { this, e });
            }
            else
            {
                handler(this, e);
            }
        }
    }

    public sealed class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();

        internal RasConnection(string entryName, RasHandle handle)
        {
            EntryName = entryName;
            Handle = handle;
        }

        public string EntryName { get; }

        internal RasHandle Handle { get; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active)
            {
                return active.ToList().AsReadOnly();
            }
        }

        internal static void Add(RasConnection connection)
        {
            lock (active)
            {
                active.Add(connection);
            }
        }

        /// <summary>
        /// Ends the connection; the watchers that follow it are told on a worker thread.
        /// </summary>
        public void HangUp()
        {
            lock (active)
            {
                active.Remove(this);
            }
            RasConnectionWatcher.RaiseDisconnected(Handle);
        }
    }

    public sealed class RasConnectionWatcher : IDisposable
    {
        private static readonly List<RasConnectionWatcher> watchers = new List<RasConnectionWatcher>();

        public RasConnectionWatcher()
        {
            lock (watchers)
            {
                watchers.Add(this);
            }
        }

        /// <summary>
        /// The connection watched; null watches every connection.
        /// </summary>
        public RasHandle Handle { get; set; }

        public bool EnableRaisingEvents { get; set; }

        public event EventHandler Disconnected;

        internal static void RaiseDisconnected(RasHandle handle)
        {
            lock (watchers)
            {
                // Only HangUp in this process raises Disconnected in this stub. DotRas's watcher
                // also reports connections ended by the server or elsewhere on the machine.
                foreach (RasConnectionWatcher watcher in watchers.Where(w => w.EnableRaisingEvents && (w.Handle == null || w.Handle == handle)))
                {
                    ThreadPool.QueueUserWorkItem(state => watcher.Disconnected?.Invoke(watcher, EventArgs.Empty));
                }
            }
        }

        public void Dispose()
        {
            lock (watchers)
            {
                watchers.Remove(this);
            }
        }
    }
}
