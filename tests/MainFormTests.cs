using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace AgentApp.Tests
{
    /// <summary>
    /// One test for each thing the agent does, through the main window that Program.Main opened,
    /// against the portal stand-in.
    /// </summary>
    [Collection("agent")]
    public class MainFormTests
    {
        private readonly AgentFixture agent;

        public MainFormTests(AgentFixture fixture)
        {
            agent = fixture;
        }

        /// <summary>
        /// The agent adds one View Device item per device at login and removes them at logout, so
        /// the count is 5 or 0 in these tests.
        /// </summary>
        private int DeviceItemCount => agent.OnUi(() => agent.MenuItem("View Device").DropDownItems.Count);

        private Control DevicePanel(int deviceIndex)
        {
            // Device panels are named "panel" plus the device's index, for example panel3. Find
            // returns null when there is none, and the .Visible that callers read then throws.
            return agent.OnUi(() => agent.Find<Panel>(p => p.Name == "panel" + deviceIndex));
        }

        [Fact]
        public void Start_OpensMainWindowWithMenusAndLoginDialog()
        {
            string[] menus = agent.OnUi(() => agent.Form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            // The menu order must match exactly, not only the set of names.
            Assert.Equal(new[] { "Application", "View Device", "Help" }, menus);
            string[] items = agent.OnUi(() => agent.MenuItem("Application").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            Assert.Equal(new[] { "Login", "Registered Devices", "Settings", "Logout", "Exit" }, items);
            Assert.Equal("Account Login", agent.LoginAtStart.Text);
        }

        [Fact]
        public void InternetStatus_IsUpForTheLoopbackCheckAddress()
        {
            // Label text must match exactly, and the status may appear only after the agent's
            // first check.
            AgentFixture.WaitFor(() => agent.OnUi(() => agent.Find<Label>(l => l.Text == "Internet Connection: Up")));
        }

        [Fact]
        public void Login_ShowsOneItemPerDeviceAndDisablesLogin()
        {
            // Logs out first so that this login is the one that fills the View Device menu.
            agent.EnsureLoggedOut();
            agent.Login(AgentFixture.Email, AgentFixture.Password);
            AgentFixture.WaitFor(() => agent.LoggedIn);
            Assert.Equal(5, DeviceItemCount);
            // Index 3 is the "Core switch" device, whose panel the view and ping tests use.
            Assert.Equal("Core switch", agent.OnUi(() => agent.MenuItem("View Device").DropDownItems[3].Text));
        }

        [Fact]
        public void Login_EmptyFieldOrWrongPasswordIsRefused()
        {
            agent.EnsureLoggedOut();
            // An empty password gives a "Login" message. A wrong one, which the portal answers
            // with 401, gives "Login failed".
            agent.Login(AgentFixture.Email, "");
            agent.DismissMessage("Login");
            agent.Login(AgentFixture.Email, "wrong");
            agent.DismissMessage("Login failed");
            Assert.False(agent.LoggedIn);
            // Refused logins must leave the device menu empty.
            Assert.Equal(0, DeviceItemCount);
            agent.Login(AgentFixture.Email, AgentFixture.Password);
            AgentFixture.WaitFor(() => agent.LoggedIn);
        }

        [Fact]
        public void ViewDevice_ShowsThatDevicePanelOnly()
        {
            agent.EnsureLoggedIn();
            agent.Click(agent.MenuItem("View Device", "Core switch"));
            AgentFixture.WaitFor(() => agent.OnUi(() => DevicePanel(3).Visible));
            // Panel 0 stands in for all the other panels, which must be hidden.
            Assert.False(agent.OnUi(() => DevicePanel(0).Visible));
        }

        [Fact]
        public void Ping_LoopbackDeviceDrawsGreenBarsAndIsReportedUp()
        {
            agent.EnsureLoggedIn();
            // The portal stores events compact with the properties in the order the agent sent
            // them, so this substring needs deviceId and eventId written next to each other with
            // no spaces.
            AgentFixture.WaitFor(() => agent.Events().Any(e => e.Contains("\"deviceId\":\"gw-1\",\"eventId\":\"1\"")));
            // c => true takes the first chart found in panel 3.
            Chart chart = agent.OnUi(() => agent.Find<Chart>(c => true, DevicePanel(3)));
            AgentFixture.WaitFor(() => agent.OnUi(() => chart.Series[0].Points.Any(p => p.Color == Color.Green)));
            // By the time gw-1 has reported, no gw-2 event may have been posted.
            Assert.DoesNotContain(agent.Events(), e => e.Contains("gw-2"));
        }

        [Fact]
        public void Syslog_RegisteredEventsArePostedAndShown()
        {
            agent.EnsureLoggedIn();
            // One line per sender format. The asserted ids come from m=24, from the last five
            // digits of logid "0100032002" (32002) and from the last five digits of log_id
            // 062910617702 (17702).
            AgentFixture.SendSyslog("127.0.0.1", agent.SyslogPort, "<134>id=firewall sn=0006B1 time=\"2026-12-14 10:00:00\" pri=4 c=32 m=24 msg=\"Administrator login denied\" usr=\"eve\" src=10.0.0.9");
            AgentFixture.SendSyslog("127.0.0.2", agent.SyslogPort, "<189>date=2026-12-14 time=10:00:00 devname=\"FGT\" logid=\"0100032002\" type=\"event\" level=\"warning\" msg=\"Administrator login failed\"");
            AgentFixture.SendSyslog("127.0.0.3", agent.SyslogPort, "<30>device=\"SFW\" date=2026-12-14 time=10:00:00 log_id=062910617702 priority=Notice user_name=\"eve\"");
            // Waits only for fw-3's event from the last datagram, then checks fw-1 and fw-2 in the
            // same read.
            AgentFixture.WaitFor(() => agent.Events().Any(e => e.Contains("\"deviceId\":\"fw-3\",\"eventId\":\"17702\"")));
            string[] events = agent.Events();
            // For fw-1 the posted text must join usr and msg as "User eve - Administrator login
            // denied".
            Assert.Contains(events, e => e.Contains("\"deviceId\":\"fw-1\",\"eventId\":\"24\"") && e.Contains("User eve - Administrator login denied"));
            Assert.Contains(events, e => e.Contains("\"deviceId\":\"fw-2\",\"eventId\":\"32002\"") && e.Contains("Administrator login failed"));

            DataGridView grid = agent.OnUi(() => agent.Find<DataGridView>(g => true, DevicePanel(0)));
            // Column 2 holds the raw line. The space after "m=24" keeps a value such as m=240 from
            // matching.
            DataGridViewRow row = AgentFixture.WaitFor(() => agent.OnUi(() => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((string)r.Cells[2].Value).Contains("m=24 "))));
            // This line carries pri=4 and must show "Warning" on a pale yellow row of ARGB 255,
            // 245, 240, 206.
            Assert.Equal("Warning", agent.OnUi(() => row.Cells[0].Value));
            Assert.Equal(Color.FromArgb(255, 245, 240, 206), agent.OnUi(() => row.DefaultCellStyle.BackColor));
            DataGridView sophosGrid = agent.OnUi(() => agent.Find<DataGridView>(g => true, DevicePanel(2)));
            // The Sophos-style line's priority=Notice must show as "Notice" in column 0 of panel
            // 2's grid.
            AgentFixture.WaitFor(() => agent.OnUi(() => sophosGrid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == "Notice")));
        }

        [Fact]
        public void Syslog_UnknownAddressOrDisabledEventIsDropped()
        {
            agent.EnsureLoggedIn();
            AgentFixture.SendSyslog("127.0.0.9", agent.SyslogPort, "<134>id=firewall pri=6 m=1235 msg=\"from nowhere\"");
            AgentFixture.SendSyslog("127.0.0.1", agent.SyslogPort, "<134>id=firewall pri=6 m=1080 msg=\"disabled event\"");
            AgentFixture.SendSyslog("127.0.0.2", agent.SyslogPort, "<189>date=2026-12-14 time=10:00:00 logid=\"0100032003\" type=\"event\" level=\"notice\" msg=\"disabled event\"");
            AgentFixture.SendSyslog("127.0.0.1", agent.SyslogPort, "<134>id=firewall pri=6 m=1235 msg=\"after the dropped ones\"");
            AgentFixture.WaitFor(() => agent.Events().Any(e => e.Contains("after the dropped ones")));
            Assert.DoesNotContain(agent.Events(), e => e.Contains("from nowhere") || e.Contains("disabled event"));
        }

        [Fact]
        public void RegisteredDevices_WarnsBeforeLoginThenShowsOneTabPerDevice()
        {
            agent.EnsureLoggedOut();
            agent.Click(agent.MenuItem("Application", "Registered Devices"));
            // Before login, Registered Devices shows only a "Login required" box.
            agent.DismissMessage("Login required");
            agent.EnsureLoggedIn();
            agent.Click(agent.MenuItem("Application", "Registered Devices"));
            RegisteredDevices dialog = agent.WaitForOpen<RegisteredDevices>();
            // One tab per device, so five with the sample data.
            Assert.Equal(5, agent.OnUi(() => agent.Find<TabControl>(t => true, dialog).TabPages.Count));
            // Closes the dialog so that later WaitForOpen calls do not find it still visible.
            agent.OnUi(() => { dialog.Close(); return 0; });
        }

        [Fact]
        public void Settings_SavesAValidPortAndRefusesABadOne()
        {
            // Settings works without a login, so this test does not change the login state.
            agent.Click(agent.MenuItem("Application", "Settings"));
            AppSettingsForm dialog = agent.WaitForOpen<AppSettingsForm>();
            TextBox port = agent.OnUi(() => agent.Find<TextBox>(t => t.Name == "txtSyslogPort", dialog));
            Button save = agent.OnUi(() => agent.Find<Button>(b => b.Name == "saveButton", dialog));
            Assert.Equal(agent.SyslogPort.ToString(), agent.OnUi(() => port.Text));
            // 70000 is above 65535, the largest UDP port, so saving must show a "Settings" message
            // and leave the file as it was.
            agent.OnUi(() => port.Text = "70000");
            agent.Click(save);
            agent.DismissMessage("Settings");
            // Read from disk, because AppSettings keeps the values loaded at start and would not
            // show a save.
            Assert.Equal(agent.SyslogPort.ToString(), AgentFixture.ConfigFileValue("SyslogPort"));
            agent.OnUi(() => port.Text = "6514");
            agent.Click(save);
            agent.DismissMessage("Settings");
            // After a valid save the dialog must close by itself.
            AgentFixture.WaitFor(() => agent.OnUi(() => !dialog.Visible));
            try
            {
                Assert.Equal("6514", AgentFixture.ConfigFileValue("SyslogPort"));
            }
            finally
            {
                // Runs even when the assertion fails, calling SaveAppSettings with the ServerURI
                // and port loaded at start to undo the 6514.
                new SettingsManager().SaveAppSettings(ConfigurationManager.AppSettings["ServerURI"], agent.SyslogPort);
            }
        }

        [Fact]
        public void Info_ShowsVersionAndSystemInfo()
        {
            agent.Click(agent.MenuItem("Help", "Info"));
            HelpAbout dialog = agent.WaitForOpen<HelpAbout>();
            // The agent's own version is 1.0, lower than the 1.1 the fixture gives the portal,
            // which the banner test depends on.
            Assert.NotNull(agent.OnUi(() => agent.Find<Label>(l => l.Text.Contains("Version 1.0"), dialog)));
            Assert.NotNull(agent.OnUi(() => agent.Find<Label>(l => l.Text.Contains("Memory: ") && l.Text.Contains("B"), dialog)));
            agent.OnUi(() => { dialog.Close(); return 0; });
        }

        [Fact]
        public void Heartbeat_NewerAgentVersionShowsBanner()
        {
            agent.EnsureLoggedIn();
            // Allows 30 seconds instead of the default 20, because the banner appears only after a
            // heartbeat answer.
            AgentFixture.WaitFor(() => agent.OnUi(() => agent.Find<Label>(l => l.Text.Contains("A newer version (v1.1)"))), 30);
        }

        [Fact]
        public void Logout_EnablesLoginAndRemovesDevices()
        {
            agent.EnsureLoggedIn();
            agent.Click(agent.MenuItem("Application", "Logout"));
            agent.DismissMessage("Logged out");
            // Checked right after the box is closed, with no wait.
            Assert.False(agent.LoggedIn);
            Assert.Equal(0, DeviceItemCount);
        }

        [Fact]
        public void Exit_ClosesTheMainWindow()
        {
            bool closing = false;
            // Cancelling the close keeps the one shared window open for the other tests, and the
            // flag records that Exit tried to close it.
            FormClosingEventHandler keepOpen = (sender, e) => { closing = true; e.Cancel = true; };
            agent.OnUi(() => { agent.Form.FormClosing += keepOpen; return 0; });
            agent.Click(agent.MenuItem("Application", "Exit"));
            AgentFixture.WaitFor(() => closing);
            // Removed so that the handler does not keep cancelling later closes of the main
            // window.
            agent.OnUi(() => { agent.Form.FormClosing -= keepOpen; return 0; });
        }
    }
}
