/*
 * Runs a VPN client window on top of DotRas. The constructor sets up auto-update and migrates
 * settings. It also creates a per-user data folder with a daily rolling Serilog file, installs a
 * CA certificate, rebuilds the SSTP phonebook entries and starts a connection watcher. Dialing
 * builds a RasDialer for the selected entry and runs it asynchronously. Its state and completion
 * events report progress in the status box, and a successful connect rebinds the watcher and adds
 * static routes through the VPN interface. The flags IntendedConnect and forcedDisconnection
 * decide whether a failed dial or a dropped link is redialed through AutoReconnect. Disconnecting
 * and closing hang up on a worker thread.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

using DotRas;
using VPN_App;
using System.Net;
using System.Net.NetworkInformation;
using AutoUpdaterDotNET;

namespace GaldaRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the all-users RAS phonebook, set in the constructor. Both the dialer and the
        /// combo box listing read it.
        /// </summary>
        string PhoneBook;
        /// <summary>
        /// Created anew on each Dial click and reused by AutoReconnect. Null until the first dial,
        /// which Disconnect, Closing and the watcher handler treat as nothing to act on.
        /// </summary>
        RasDialer dialer = null;
        /// <summary>
        /// Handle returned by the latest DialAsync call; ReloadWatcher binds its new watcher to it.
        /// </summary>
        RasHandle handle = null;

        /// <summary>
        /// Replaced by LoadWatcher and ReloadWatcher, and disposed and set to null by
        /// UnloadWatcher.
        /// </summary>
        RasConnectionWatcher watcher = null;

        VPN_App.About about;

        /// <summary>
        /// Folder under LocalApplicationData named by the altdatadirname setting; the log files are
        /// written into it.
        /// </summary>
        string altDataDir = "";
        /// <summary>
        /// Set true just before a deliberate hang-up from the Disconnect button or window closing,
        /// and reset by Dial. The watcher's Disconnected handler reads it to tell a user action
        /// from a dropped link.
        /// </summary>
        bool forcedDisconnection = false;
        /// <summary>
        /// True for a dial started by the button, false for one started by AutoReconnect.
        /// dialer_DialCompleted retries failures only when false and opens the portal page only
        /// when true.
        /// </summary>
        bool IntendedConnect = false;

        // AutoResetEvent instance signals completion.  
        private static AutoResetEvent resetEvent =
            new AutoResetEvent(false);

        // https://www.timestored.com/awl/shared/WindowCombobox.html
        public class SubnetInfo { 
            /// <summary>
            /// Dotted-quad strings passed unchanged as the destination and mask of a "route add"
            /// command in SetRouteViaVPN.
            /// </summary>
            public string Destination { get; set; }
            public string Mask { get; set; }
        }

        // List Static Destination
        List<SubnetInfo> StaticDestinations = new List<SubnetInfo> {
            new SubnetInfo() { Destination = "203.0.113.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "172.16.0.0", Mask = "255.255.254.0" },
            new SubnetInfo() { Destination = "10.8.8.0", Mask = "255.255.248.0" },
            new SubnetInfo() { Destination = "10.8.16.0", Mask = "255.255.248.0" },
            new SubnetInfo() { Destination = "10.8.24.0", Mask = "255.255.248.0" },
            new SubnetInfo() { Destination = "10.10.11.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "10.10.12.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "10.10.13.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "10.10.16.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "10.10.19.0", Mask = "255.255.255.0" },
            new SubnetInfo() { Destination = "10.20.11.0", Mask = "255.255.255.0" },
        };

        /// <summary>
        /// Everything before InitializeComponent runs without the XAML controls, so the status box
        /// is not touched here. Setup problems are only logged, apart from the folder failure,
        /// which ends the program.
        /// </summary>
        public MainWindow()
        {
            // AutoUpdater of https://github.com/ravibpatel/AutoUpdater.NET
            AutoUpdater.Start("https://updates.example/VPNAPP/UpdateInfo.xml");
            AutoUpdater.HttpUserAgent = "AutoUpdater";
            AutoUpdater.RunUpdateAsAdmin = false;       

            // Upgrade pulls previously stored user settings into the current ones. Clearing and
            // saving the flag keeps this from running again on later starts.
            if (Properties.Settings.Default.upgraderequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.upgraderequired = false;
                Properties.Settings.Default.Save();
            }

            // Create the Log File
            string appdatadirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Second folder under LocalApplicationData; it is deleted with all its contents once
            // logging is running.
            string oldAltDataDir = System.IO.Path.Combine(appdatadirectory, "기가드");
            altDataDir = System.IO.Path.Combine(appdatadirectory, Properties.Settings.Default.altdatadirname);

            // Create the Log directory if it does not exist.
            try
            {
                // CreateDirectory does nothing when the folder already exists, so only a real
                // failure reaches the catch.
                System.IO.Directory.CreateDirectory(altDataDir);
            }
            catch (Exception)
            {
                // The return keeps the rest of the constructor from running after shutdown has
                // been requested, since no log folder is available.
                string message = $"Failed to create log at {altDataDir}. Make sure this path is writable and try again. Exiting program.";
                // https://www.tutorialspoint.com/wpf/wpf_message_box.htm
                System.Windows.MessageBox.Show(message, "GaldaRia: Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                // https://stackoverflow.com/questions/6321992/wpf-shut-down-program-with-code
                System.Windows.Application.Current.Shutdown();
                return;
            }
            
            // The logger minimum is Debug, so Debug and above reach the file even though the sink
            // allows Verbose. Daily rolling with a limit of 2 keeps the current file and one
            // earlier one.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    System.IO.Path.Combine(altDataDir, Properties.Settings.Default.logfile),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 2)
                .CreateLogger();

            // Assembly Info: https://docs.microsoft.com/en-us/dotnet/api/system.reflection.assembly?view=net-5.0
            Log.Debug($"GaldaRia (Assembly Version: {Assembly.GetExecutingAssembly().GetName().Version.ToString()}");

            // Delete Old Directory
            try
            {
                // Recursive delete. On most starts the folder is already gone, and
                // DirectoryNotFoundException is the expected, harmless outcome.
                Directory.Delete(oldAltDataDir, true);
            }
            catch(DirectoryNotFoundException)
            {
                Log.Debug("Old directory does not exist. Nothing to delete.");
            }
            catch (Exception ex) 
            { 
                Log.Error(ex.ToString()); 
            }

            // Set the About class
            about = new About();            //      Initialize an instance of About class.
            about.ScanThisComputer();       //      Scan the computer to populate the properties

            // AllUsers phonebook, so the entries added below are shared by every Windows account
            // on the machine.
            PhoneBook = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);

            // Install Certificate
            Log.Debug("Installing Certificate ...");
            var certificates = new Certificate();
            certificates.InstallCA("GaldaRia.Resources.DordelinRootCA.der");
            Log.Debug("Certificate Installed");

            // Check SSTP, Reinstall if SSTP Not Comm.
            Log.Debug("Checking SSTP ...");
            var sstp = new Sstp();
            Log.Debug("SSTP Checked");

            // Purge Old Phonebook Entry, Reinstall Phonebook Entry.
            Log.Debug("Deleting Previous Phonebook Entries...");
            // Removed before the current entries are added. Window_Initialized lists every
            // phonebook entry, so any left behind would still show as servers.
            var entrytobedeleted = new List<string> { 
                "LT삼보-본사", 
                "LT삼보-싱가폴",
                "LT삼보-홍콩",
                "MideMex-Korea",
                "MideMex-Singapore",
                "MideMex-HongKong"
            };
            sstp.DeleteEntries(PhoneBook, entrytobedeleted);
            Log.Debug("Previous Phonebook Entries DELETED.");

            Log.Debug("Checking Phonebook entry ...");
            // Arguments are the phonebook, the entry name and the server host. The entry name is
            // what the combo box shows and what dialer.EntryName later carries.
            sstp.AddEntry(PhoneBook, "LT SAMBO-Korea", "gvpn.example");
            sstp.AddEntry(PhoneBook, "LT SAMBO-Singapore", "vpn-sg.example");
            sstp.AddEntry(PhoneBook, "LT SAMBO-HongKong", "vpn-hk.example");
            Log.Debug("Phonebook entry Checked");

            // Watch for all changes to RAS connections and update as necessary
            LoadWatcher();
            // Initialize the MainWindow Interface
            InitializeComponent();
            // Appended after InitializeComponent so it extends the Title set in XAML rather than
            // being overwritten.
            Title += $" Version: {Assembly.GetExecutingAssembly().GetName().Version.ToString()}";
        }

        /// <summary>
        /// Start the dialer if valid parameters are supplied.
        /// </summary>
        /// <param name="sender">The object which raised the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void DialButton_Click(object sender, RoutedEventArgs e)
        {
            // The status box is cleared so that only this attempt's state messages are shown.
            StatusTextBox.Clear();

            // Both flags are reset so that this dial counts as manual and a later drop is not
            // mistaken for a deliberate hang-up.
            forcedDisconnection = false;
            IntendedConnect = true;

            // Initialize the dialer object that will be used to connect.
            dialer = new RasDialer();

            // The handlers are attached to this new dialer only. AutoReconnect reuses the same
            // object, so the same handlers serve retries.
            dialer.DialCompleted += new EventHandler<DialCompletedEventArgs>(dialer_DialCompleted);
            dialer.StateChanged += new EventHandler<StateChangedEventArgs>(dialer_StateChanged);

            // SelectedValue is the entry name string. Index 0 is the placeholder, which the Dial
            // button cannot reach because it is disabled there.
            dialer.EntryName = (string)ConnectionComboBox.SelectedValue;
            dialer.PhoneBookPath = PhoneBook;
            // DotRas raises StateChanged and DialCompleted through this synchronizing object over
            // the WPF dispatcher. That is why those handlers update controls directly.
            dialer.SynchronizingObject = new DispatcherWinFormsCompatAdapter(System.Windows.Application.Current.Dispatcher);

            try
            {
                // Credentials are read from the boxes at click time. Later automatic redials reuse
                // them through the same dialer.
                dialer.Credentials = new NetworkCredential(UserTextBox.Text, UserPasswordBox.Password);

                // Use DialAsync to dial and return immediately.
                handle = dialer.DialAsync();

                // Controls stay locked until DialCompleted re-enables them or a disconnect does.
                DialButton.IsEnabled = false;
                DisconnectButton.IsEnabled = true;
                ConnectionComboBox.IsEnabled = false;

                // The dialer.Timeout property is ignored in Win 7 and up. 
                // The default for Win 7 and up is 30 minutes. 
                // If you need a different timeout, you will need to adjust
                // the registry directly: 
                //      HKLM|System|CurrentControlSet|Services|RasMan
                //      PPPE | Parameters | NegotiateTime
            }
            catch (Exception ex)
            {
                // Reached only when setup or DialAsync throws synchronously. The controls are
                // unlocked because no completion event will follow.
                Log.Error(ex.ToString());
                StatusTextBox.AppendText(ex.ToString());
                StatusTextBox.ScrollToEnd();

                DialButton.IsEnabled = true;
                DisconnectButton.IsEnabled = false;
                ConnectionComboBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Redials with the existing dialer, reusing its entry, credentials and handlers. Clearing
        /// IntendedConnect marks the attempt as automatic, so a timeout or error leads to another
        /// attempt after a 5-second wait.
        /// </summary>
        private void AutoReconnect()
        {
            IntendedConnect = false;

            try
            {
                handle = dialer.DialAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                // May run on the watcher's event thread, so the status box is updated through the
                // dispatcher.
                this.Dispatcher.BeginInvoke((ThreadStart)delegate {
                    StatusTextBox.AppendText(ex.ToString());
                    StatusTextBox.ScrollToEnd();
                });
            }
        }

        /// <summary>
        /// Occurs when dialer has changed states while the asynchronous method is still executing.
        /// </summary>
        /// <param name="sender">The object which raised the event.</param>
        /// <param name="e">The <see cref="StateChangedEventArgs"/> instance containing the event data.</param>
        private void dialer_StateChanged(object sender, StateChangedEventArgs e)
        {
            // Raised once per RAS state, for example opening the port, authenticating or
            // connected. Each state appears as one status line.
            Log.Information($"... {e.State.ToString()}");
            StatusTextBox.AppendText($"... {e.State.ToString()}\r\n");
            StatusTextBox.ScrollToEnd();
        }

        /// <summary>
        /// The checks run in order Cancelled, TimedOut, Error, Connected, and only the first that
        /// matches is handled. A cancelled dial is therefore never retried.
        /// </summary>
        private void dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Log.Information("DIAL: Cancelled!");
                StatusTextBox.AppendText("DIAL: Cancelled!");
            }
            else if (e.TimedOut)
            {
                Log.Error("DIAL: Connection attempt timed out!");
                StatusTextBox.AppendText("DIAL: Connection attempt timed out!");

                // Only automatic attempts retry; a manual dial that times out leaves the user to
                // press Dial again.
                if (!IntendedConnect) {
                    Log.Information("Timed-out during auto re-connect. Retry connection shortly.");
                    // Waits 5 seconds on the current thread before redialing.
                    Thread.Sleep(5000);
                    AutoReconnect();
                } 
                else
                {
                    Log.Information("Timed-out during manual connect. Connection will not be retried.");
                }
            }
            else if (e.Error != null)
            {
                Log.Error("DIAL: " + e.Error.ToString());
                StatusTextBox.AppendText("DIAL: " + e.Error.ToString());

                // Same retry rule as for a timeout: automatic attempts redial after 5 seconds, and
                // manual ones stop.
                if (!IntendedConnect) {
                    Log.Information("Error during auto re-connect. Retry connection shortly.");
                    Thread.Sleep(5000);
                    AutoReconnect();
                } 
                else
                {
                    Log.Information("Error during manual connect. Connection will not be retried.");
                }
            }
            else if (e.Connected)
            {
                Log.Information("DIAL: Connected!");
                StatusTextBox.AppendText("DIAL: Connected!\r\n");

                // Rebinds the watcher to the handle of the connection that just came up.
                ReloadWatcher();

                // Routes need the VPN interface's address, so they can only be added once the link
                // is connected.
                SetRouteViaVPN(dialer.EntryName);

                // The portal page is opened only after a manual connect, so automatic reconnects
                // do not open new browser pages.
                if (IntendedConnect)
                {
                    Log.Information("Connecting to URL:http://portal.example/");
                    Process.Start("http://portal.example/");
                }
            }

            StatusTextBox.ScrollToEnd();

            // After a manual dial, any outcome other than connected unlocks the controls. After an
            // automatic one, only a cancel unlocks them, because a timeout or error has already
            // started another attempt.
            if (IntendedConnect)
            {
                // IntendedConnect TRUE ... Need user interface to re-enable
                if (!e.Connected)
                {
                    DialButton.IsEnabled = true;
                    DisconnectButton.IsEnabled = false;
                    ConnectionComboBox.IsEnabled = true;
                }
            } 
            else
            {
                // IntendedConnect FALSE ... Enable User Interface if fail to re-connect.
                if (e.Cancelled) 
                {
                    DialButton.IsEnabled = true;
                    DisconnectButton.IsEnabled = false;
                    ConnectionComboBox.IsEnabled = true;
                }
            }
        }
       
        private void ConnectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the "Select server ..." placeholder, so Dial is enabled only for a real
            // entry.
            DialButton.IsEnabled = ConnectionComboBox.SelectedIndex > 0;
            // The placeholder text is saved too; Window_Initialized treats that value the same as
            // no saved selection.
            Properties.Settings.Default.selectedserver = ConnectionComboBox.SelectedItem.ToString();
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Restores saved credentials and fills the server list. The constructor must have set
        /// PhoneBook before this opens it.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            // Refresh the input fields with the saved information
            if (Properties.Settings.Default.saveuser)
            {
                UserTextBox.Text = Properties.Settings.Default.user;
                SaveUserCheckBox.IsChecked = true;
            }

            if (Properties.Settings.Default.savepassword)
            {
                // UnprotectPassword returns the stored text itself when it cannot be decoded.
                UserPasswordBox.Password = UnprotectPassword(Properties.Settings.Default.password);
                SavePasswordCheckBox.IsChecked = true;
            }

            // The placeholder must be item 0, because both SelectionChanged and the fallback below
            // depend on that index.
            ConnectionComboBox.Items.Clear();
            ConnectionComboBox.Items.Add("Select server ...");

            // Using the RasPhoneBook object, open the default application phone book file and
            // Populate the Combo Box with the entries found.
            using (RasPhoneBook phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(PhoneBook);
                // Entries are listed by name so the order does not depend on the phonebook file.
                foreach (RasEntry entry in phoneBook.Entries.OrderBy(p => p.Name))
                {
                    ConnectionComboBox.Items.Add(entry.Name);
                }
            }

            if (Properties.Settings.Default.selectedserver == "" || Properties.Settings.Default.selectedserver == "Select server ...")
            {
                Log.Information("No previous server selection found. Setting to default.");
                ConnectionComboBox.SelectedIndex = 0;
            }
            else
            {
                // Linear scan for the saved name. If the entry is no longer in the phonebook, the
                // placeholder is selected instead.
                bool itemExist = false;
                foreach (var item in ConnectionComboBox.Items)
                {
                    if (item.ToString() == Properties.Settings.Default.selectedserver)
                    {
                        itemExist = true;
                    }
                }

                if (!itemExist)
                {
                    Log.Information("Saved item of the Connection ComboBox nolonger exist. Deleting the saved item.");
                    ConnectionComboBox.SelectedIndex = 0;
                } else
                    ConnectionComboBox.SelectedItem = Properties.Settings.Default.selectedserver;
            }

            // Nothing is connected at start-up, so Disconnect starts disabled. Dial follows the
            // combo box selection set above.
            DisconnectButton.IsEnabled = false;
            StatusTextBox.Text = $"Select the server and then connect.";
        }

        /// <summary>
        /// Hang-up runs on a thread-pool thread to keep the window responsive. The controls are
        /// re-enabled later by the watcher's Disconnected handler or, if still dialing, by the
        /// Cancelled completion.
        /// </summary>
        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Disconnect

            if (dialer == null)
            {
                Log.Debug("Nothing to disconnect.");
                return;
            }
            
            // Must be set before the hang-up starts so that the watcher handler sees the drop as
            // intentional and does not redial.
            forcedDisconnection = true; // Not lost connection. Intentional.

            Log.Information("Disconnecting. Please wait...");
            StatusTextBox.AppendText("Disconnecting. Please wait...\r\n");
            StatusTextBox.ScrollToEnd();

            var endDialerTask = Task.Run(() => EndDialer());

            try
            {
                await endDialerTask;
            }
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// While still dialing, the dial is cancelled and DialCompleted then reports Cancelled.
        /// Otherwise the active connection whose entry name matches the dialer's is hung up.
        /// </summary>
        private void EndDialer()
        {
            if(dialer.IsBusy)
            {
                dialer.DialAsyncCancel();
            } else
            {
                // Lists every active RAS connection on the machine, not only those started by this
                // window.
                ICollection<RasConnection> connections = RasConnection.GetActiveConnections();

                if (connections.Count > 0)
                {
                    RasConnection connection = connections.Where(conn => conn.EntryName == dialer.EntryName).First();
                    connection.HangUp();
                }
            }

            // Set resetEvent
            resetEvent.Set();
        }

        /// <summary>
        /// The first close is cancelled so the hang-up can be awaited. Then the handler
        /// unsubscribes, so that the close caused by Shutdown is not cancelled again.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs args)
        {
            // Disconnect if Connected. Cancel if Dialing.

            if (dialer == null)
            {
                Log.Debug("Nothing to disconnect.");
                return;
            }

            // Cancel has to be set before the first await, because the caller reads the event args
            // as soon as the handler yields.
            args.Cancel = true;
            forcedDisconnection = true; // Closing. Intentional.

            Log.Information("Disconnecting. Please wait...");
            StatusTextBox.AppendText("Disconnecting. Please wait...\r\n");
            StatusTextBox.ScrollToEnd();

            var endDialerTask = Task.Run(() => EndDialer());

            try
            {
                await endDialerTask;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }

            Log.Debug("Application closing... Good bye!!!");
            // Flushes the file sink before shutdown so that the final lines are written.
            Log.CloseAndFlush();
            // https://stackoverflow.com/questions/1795559/skipping-cancel-in-canceleventhandler-method
            Closing -= Window_Closing;

            // Shut-down the application
            // https://www.tutorialspoint.com/How-to-close-WPF-application
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// This watcher has no Handle, so it reports disconnections of any RAS connection. Its
        /// handler runs on a watcher thread, which is why UI updates go through the dispatcher.
        /// After one event it calls UnloadWatcher.
        /// </summary>
        private void LoadWatcher()
        {
            Log.Debug("Loading Watcher ...");
            watcher = new RasConnectionWatcher();
            watcher.Disconnected += (sender, e) =>
            {
                Log.Information("Disconnection event received");
                if (dialer == null) return;     // Nothing dialed yet: another connection dropped.
                
                if (forcedDisconnection) {
                    Log.Information("Intended disconnection detected. Connection will not be tried again.");
                    this.Dispatcher.BeginInvoke((ThreadStart)delegate {
                        // The Contains check keeps the marker from being appended twice when
                        // several disconnection events are handled.
                        if (!StatusTextBox.Text.Contains("Disconnected!!!"))
                        {
                            StatusTextBox.AppendText("Disconnected!!!");
                            StatusTextBox.ScrollToEnd();

                            DialButton.IsEnabled = true;
                            DisconnectButton.IsEnabled = false;
                            ConnectionComboBox.IsEnabled = true;
                        }
                    });
                } else {
                    Log.Information("Unintended disconnection detected. Attempt to reconnect shortly.");

                    // Shows the marker for 2 seconds, then clears the box so the reconnect's state
                    // messages start fresh.
                    this.Dispatcher.BeginInvoke((ThreadStart)async delegate {
                        if (!StatusTextBox.Text.Contains("Disconnected!!!"))
                        {
                            StatusTextBox.AppendText("Disconnected!!!");
                            StatusTextBox.ScrollToEnd();
                            await Task.Delay(2000);
                            StatusTextBox.Clear();
                        }
                    });
                    // Waits 5 seconds on the watcher thread before redialing with the same dialer.
                    Thread.Sleep(5000);
                    AutoReconnect();
                }
               
                // Disposes whatever the watcher field holds at this moment and sets it to null.
                UnloadWatcher();
            };
            watcher.EnableRaisingEvents = true;
            Log.Debug("Watcher Loaded");
        }

        /// <summary>
        /// The new watcher is bound to the latest dial handle, so it follows that connection only.
        /// </summary>
        private void ReloadWatcher()
        {
            Log.Debug("Reloading Watcher ...");
            watcher = new RasConnectionWatcher();
            watcher.Handle = handle;
            watcher.EnableRaisingEvents = true;
            Log.Debug("Watcher Reloaded");
        }

        private void UnloadWatcher()
        {
            Log.Debug("Unloading Watcher ...");

            // A second call finds the field already null and returns without disposing anything.
            if(watcher == null)
            {
                Log.Debug("Calling of UnloadWatcher is expected to go out of sync. Ignoring the call.");
                return;
            }

            watcher.Dispose();
            watcher = null;
            Log.Debug("Watcher Unloaded");
        }

        /// <summary>
        /// Finds the network interface named after the RAS entry and takes its IPv4 address. It
        /// then runs "route add" for each static destination, using that address as the gateway.
        /// </summary>
        private void SetRouteViaVPN(string entryName)
        {
            var nwkInterface = new NwkInterface();

            string nwknicAddress = "<not found>";
            NetworkInterface nwknic = nwkInterface.FindNetworkInterfaceByIfName(entryName);
            if (nwknic != null)
            {
                foreach (UnicastIPAddressInformation ip in nwknic.GetIPProperties().UnicastAddresses)
                {
                    if(ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // If the interface has several IPv4 addresses, the last one listed is
                        // used.
                        nwknicAddress = ip.Address.ToString();
                    }
                }
            }

            string logstring; 
            string statusstring;
            if (nwknic != null)
            {
                logstring = $"Interface {nwknic.NetworkInterfaceType.ToString()} {entryName}: {nwknicAddress}";
                statusstring = $"Interface {nwknic.NetworkInterfaceType.ToString()} {entryName}: {nwknicAddress}\r\n";
            } else
            {
                logstring = $"Interface <not found> {entryName}: {nwknicAddress}";
                statusstring = $"Interface <not found> {entryName}: {nwknicAddress}\r\n";
            }
            Log.Information(logstring);
            StatusTextBox.AppendText(statusstring);

            // "<not found>" serves as the no-address sentinel, so no routes are added without a
            // gateway.
            if (nwknicAddress != "<not found>")
            {
                Process process;
                foreach (var subnetentry in StaticDestinations)
                {
                    process = new Process();

                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "route";
                    process.StartInfo.Arguments = "add " + subnetentry.Destination + " mask " + subnetentry.Mask + " " + nwknicAddress;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.StandardOutputEncoding = Encoding.ASCII;
                    process.Start();
                }
                Log.Information("Static routes configured");
            }
            else
            {
                Log.Error("Failed to query network interface. Failed to setup static route");
            }
        }

        /// <summary>
        /// Ticking the box copies the user name typed so far, since TextChanged saves only while
        /// the box is ticked.
        /// </summary>
        private void SaveUserCheckBox_Check(object sender, RoutedEventArgs e)
        {
            // User settings.user is only allowed to change when 'SaveUserCheckBox.IsChecked == true'
            Properties.Settings.Default.user = UserTextBox.Text;

            Properties.Settings.Default.saveuser = true;
            Properties.Settings.Default.Save();
        }

        private void SavePasswordCheckBox_Check(object sender, RoutedEventArgs e)
        {
            // The password is stored protected at once; later edits are saved by
            // PasswordBox_PasswordChanged.
            Properties.Settings.Default.password = ProtectPassword(UserPasswordBox.Password);

            Properties.Settings.Default.savepassword = true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// DPAPI with CurrentUser scope and no extra entropy. The Base64 text fits a string
        /// setting, and only the same Windows account can decode it.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            // Readable by this Windows user only (DPAPI), never saved in plain text.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverses ProtectPassword. Text that is not Base64, or that DPAPI rejects, is returned
        /// unchanged.
        /// </summary>
        private static string UnprotectPassword(string savedPassword)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(savedPassword), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                // Saved in plain text by an earlier version; ticking the box in Window_Initialized saves it again protected.
                return savedPassword;
            }
        }

        /// <summary>
        /// Unticking wipes the stored user name, so nothing is restored on the next start.
        /// </summary>
        private void SaveUserCheckBox_Uncheck(object sender, RoutedEventArgs e)
        {
            // User settings.user is only cleared when 'SaveUserCheckBox.IsChecked == false'
            Properties.Settings.Default.user = "";

            Properties.Settings.Default.saveuser = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Unticking wipes the stored password along with its flag.
        /// </summary>
        private void SavePasswordCheckBox_Uncheck(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.password = "";

            Properties.Settings.Default.savepassword = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Keeps the saved name in step with each keystroke, but only while the save box is ticked.
        /// </summary>
        private void UserTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update the user settings only when that checkbox is checked/true.
            if (SaveUserCheckBox.IsChecked == true)
            {
                Properties.Settings.Default.user = UserTextBox.Text;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// The password is protected again on every change. DPAPI output differs between calls, but
        /// each output decodes to the same text.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (SavePasswordCheckBox.IsChecked == true)
            {
                Properties.Settings.Default.password = ProtectPassword(UserPasswordBox.Password);
                Properties.Settings.Default.Save();
            }
        }
    }
}
