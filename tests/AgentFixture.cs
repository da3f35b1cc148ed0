using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AgentApp.Tests
{
    /// <summary>
    /// xUnit creates one AgentFixture for every class marked [Collection("agent")] and does not run
    /// those classes in parallel, so login state and open dialogs carry over from one test to the
    /// next.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }

    /// <summary>
    /// Starts the portal stand-in with a copy of its sample data on the port that this test
    /// assembly's config names (Mono reads the config once, so the ports are fixed there), then
    /// runs the agent's own Program.Main on a UI thread. The tests drive the one main window
    /// through Invoke.
    /// </summary>
    public class AgentFixture
    {
        /// <summary>
        /// The portal's login accepts only an email and password pair found in the users list of
        /// its data file, so these must match the sample data.
        /// </summary>
        public const string Email = "admin@example.com";
        public const string Password = "agent-demo";
        /// <summary>
        /// The portal is given this file as its events file and appends each accepted event to it
        /// as one compact JSON line, which Events reads back.
        /// </summary>
        public readonly string EventsFile;
        public readonly int SyslogPort;
        public readonly MainForm Form;
        public readonly UserLogin LoginAtStart;

        public AgentFixture()
        {
            // A new GUID-named folder keeps this run's events file empty at start and apart from
            // any other run.
            string dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            JObject data = JObject.Parse(File.ReadAllText("portal-data.json"));
            // The portal returns this value in every heartbeat answer, and the banner test expects
            // "A newer version (v1.1)".
            data["agentVersion"] = "1.1";
            // Lowers gw-1's probe interval to 1 second and its success count to 1, because the
            // ping test waits for gw-1's event only for WaitFor's default of 20 seconds.
            JToken ping = data["tenant"]["devices"].First(d => (string)d["deviceId"] == "gw-1")["pingEventSetting"];
            ping["probeIntervalInSec"] = 1;
            ping["successfulIntervalCount"] = 1;
            string dataFile = Path.Combine(dir, "portal-data.json");
            File.WriteAllText(dataFile, data.ToString());
            EventsFile = Path.Combine(dir, "events.jsonl");

            SyslogPort = int.Parse(ConfigurationManager.AppSettings["SyslogPort"]);
            string portalPort = new Uri(ConfigurationManager.AppSettings["ServerURI"]).Port.ToString();
            // Portal.Program.Main loops on GetContext forever, so it needs its own thread;
            // IsBackground lets the test process exit while it still runs.
            new Thread(() => Portal.Program.Main(new[] { portalPort, dataFile, EventsFile })) { IsBackground = true }.Start();

            // Invoke(null, null) only works if the entry point takes no parameters. Windows Forms
            // needs an STA thread.
            Thread ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits for IsHandleCreated because Invoke and BeginInvoke on the form need its window
            // handle, and OnUi would throw before the handle exists.
            Form = WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.IsHandleCreated));
            LoginAtStart = WaitForOpen<UserLogin>();
        }

        /// <summary>The value in the config file now; ConfigurationManager.AppSettings keeps the first.</summary>
        public static string ConfigFileValue(string key)
        {
            // Settings[key] is null for a key that is not in the file, and .Value then throws.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
        }

        /// <summary>
        /// Polls every 100 ms until the probe gives a value other than its default (not null, false
        /// or 0), and fails with "timed out" after the given seconds. Because of this, a caller
        /// waiting for false has to negate its probe, as with !box.Visible.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = probe();
                if (!Equals(value, default(T)))
                {
                    return value;
                }
                // The deadline is checked after the probe, so the probe runs at least once even
                // when seconds is 0.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public T OnUi<T>(Func<T> func)
        {
            // Invoke blocks until func has run on the UI thread and passes back its result as
            // object. An exception thrown in func reaches the caller.
            return (T)Form.Invoke(func);
        }

        /// <summary>Clicks without waiting, since the click may open a modal dialog.</summary>
        public void Click(ToolStripItem item)
        {
            Form.BeginInvoke(new Action(item.PerformClick));
        }

        public void Click(Button button)
        {
            // Same as the other overload, for example for a login button whose click may open a
            // message box.
            Form.BeginInvoke(new Action(button.PerformClick));
        }

        public T WaitForOpen<T>(Func<T, bool> match = null) where T : Form
        {
            // Only visible forms count, so a form that is still listed but hidden is skipped.
            return WaitFor(() => OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)))));
        }

        /// <summary>Closes the message box with this caption, which must open.</summary>
        public void DismissMessage(string caption)
        {
            // The box is matched on both its runtime type name and its caption, so that a normal
            // form with the same title is not picked.
            Form box = WaitForOpen<Form>(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
            OnUi(() => { box.Close(); return 0; });
            // Waits for the box to be hidden so that a later DismissMessage with the same caption
            // cannot find this box again.
            WaitFor(() => OnUi(() => !box.Visible));
        }

        public ToolStripMenuItem MenuItem(string menu, string item = null)
        {
            return OnUi(() =>
            {
                // First throws inside Invoke when no item has the given text, and the test fails
                // with that exception.
                ToolStripMenuItem top = Form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == menu);
                return item == null ? top : top.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == item);
            });
        }

        /// <summary>
        /// The agent disables Application &gt; Login while a session is open, so a disabled Login
        /// item means logged in.
        /// </summary>
        public bool LoggedIn => OnUi(() => !MenuItem("Application", "Login").Enabled);

        /// <summary>
        /// Searches depth-first, taking children in Controls order and checking each child before
        /// its descendants, and returns null when nothing matches. It reads controls directly, so
        /// callers run it inside OnUi.
        /// </summary>
        public T Find<T>(Func<T, bool> match, Control parent = null) where T : Control
        {
            foreach (Control child in (parent ?? Form).Controls)
            {
                T found = child as T;
                if (found != null && match(found))
                {
                    return found;
                }
                found = Find(match, child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Fills the login dialog that is open, or that Application > Login opens.</summary>
        public void Login(string email, string password)
        {
            // Uses a dialog that is already open, such as the one shown at start, and opens one
            // from the menu only when none is visible.
            UserLogin dialog = OnUi(() => Application.OpenForms.OfType<UserLogin>().FirstOrDefault(f => f.Visible));
            if (dialog == null)
            {
                Click(MenuItem("Application", "Login"));
                dialog = WaitForOpen<UserLogin>();
            }
            OnUi(() =>
            {
                Find<TextBox>(t => t.Name == "txtEmail", dialog).Text = email;
                Find<TextBox>(t => t.Name == "txtPassword", dialog).Text = password;
                return 0;
            });
            // The click is only queued, so callers must wait for LoggedIn or a message box
            // themselves.
            Click(Find<Button>(b => b.Name == "loginButton", dialog));
        }

        public void EnsureLoggedIn()
        {
            if (!LoggedIn)
            {
                Login(Email, Password);
                WaitFor(() => LoggedIn);
            }
        }

        public void EnsureLoggedOut()
        {
            if (LoggedIn)
            {
                Click(MenuItem("Application", "Logout"));
                // The agent shows a "Logged out" box after logout, and it has to be closed before
                // the window takes input again.
                DismissMessage("Logged out");
            }
        }

        public static void SendSyslog(string source, int port, string line)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(source), 0)))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line);
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        public string[] Events()
        {
            // The portal creates the file only when it writes the first event, so an empty array
            // means no event yet.
            return File.Exists(EventsFile) ? File.ReadAllLines(EventsFile) : new string[0];
        }
    }
}
