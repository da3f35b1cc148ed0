/*
 * Runs the agent's main window. It builds the menus and the status strip, then starts background
 * threads that check internet reachability, receive syslog over UDP and send heartbeats; when
 * InitializeViewMenusDynamicComponents builds the device views, it also starts one ping thread per
 * ICMP device. Syslog packets pass from a listener thread into a bounded, mutex-guarded queue, and
 * a reader thread drains it, reports accepted events to the server through SettingsManager and
 * adds a row to that device's grid. Ping threads keep a 50-sample window per device and draw it as
 * a chart. Worker threads reach the UI through Invoke, and the per-device arrays are rebuilt on
 * the UI thread after the shared cancellation token has stopped the old ping threads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Configuration;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Collections.Generic;
using System.Threading;
using System.Security.Claims;
using log4net;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
namespace AgentApp
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Container that stacks all per-device panels, docked to fill; ShowPanel leaves one of
        /// them visible at a time.
        /// </summary>
        private Panel displayPanel;
        /// <summary>
        /// Per-device panels, indexed by the device's position in tenantSettings.devices. The same
        /// index selects the matching entry in dataGridView, latencyCharts, chartAreas, serieses,
        /// pingQueues, menuItem and deviceThreads.
        /// </summary>
        private Panel[] panels;

        private MenuStrip menuStrip;

        /// <summary>
        /// Upper bound on buffered syslog messages. WriteToBuffer drops the oldest entry as soon as
        /// a 101st would be held.
        /// </summary>
        private static readonly int MESSAGEQUEUE_BUFFER_SIZE = 100;
        /// <summary>
        /// Static queue shared by the listener thread, which enqueues, and the reader thread, which
        /// drains it. Each entry is the sender's IP, then delimiterIpSyslog, then the raw syslog
        /// text. All access goes through mutex.
        /// </summary>
        private static Queue<String> messageQueue = new Queue<String>();
        /// <summary>
        /// These delegate types match the signatures of the *Safe methods, so each method can pass
        /// itself to Invoke and run again on the UI thread with the same arguments.
        /// </summary>
        private delegate void safeCallDelegatePingLatency(string text, int deviceIndex, CancellationToken token);
        private delegate void safeCallDelegatesClearPanels();
        private delegate void safeCallDelegatesGridView(int index, string text);
        private delegate void safeCallDelegatesLowerRightLabel(string text, Color color);
        private delegate void safeCallDelegatesPing(string text, Color color);
        /// <summary>
        /// Guards messageQueue. A Mutex is owned by the thread that acquired it, so every WaitOne
        /// here is paired with a ReleaseMutex in a finally block on the same thread.
        /// </summary>
        private static Mutex mutex = new Mutex();
        /// <summary>
        /// Separates the IP from the syslog text in buffered entries. The reader splits at the
        /// first occurrence, and address text contains no '#', so a '#' inside the syslog body does
        /// not move the split.
        /// </summary>
        private static string delimiterIpSyslog = "#";

        private ToolStripMenuItem fileMenuItem;
        private ToolStripMenuItem viewMenuItem;
        private ToolStripMenuItem helpMenuItem;

        private ToolStripMenuItem menuItemLogin;
        private ToolStripMenuItem menuItemSettings;
        private ToolStripMenuItem menuItemRegDevices;
        private ToolStripMenuItem menuItemExit;
        /// <summary>
        /// Per-device entries under the View Device menu. ResetUpdatePanel removes and disposes
        /// them before rebuilding.
        /// </summary>
        private ToolStripMenuItem[] menuItem;
        /// <summary>
        /// Device count for the current arrays. ResetUpdatePanel loops over it before
        /// InitializeViewMenusDynamicComponents overwrites it, so until then it must still describe
        /// the old arrays.
        /// </summary>
        private int numberOfDevices;

        /// <summary>
        /// Used only by PingGoogleIP on its own thread. The device threads create a fresh Ping for
        /// each probe.
        /// </summary>
        private Ping pingGoogle = new Ping();
        /// <summary>
        /// Milliseconds between internet checks: 60,000 ms is one minute.
        /// </summary>
        private int pingGoogleInterval = 60000;
        /// <summary>
        /// Internet status rests only on ICMP replies from this one address, set in App.config.
        /// </summary>
        private string ipAddressGoogle = ConfigurationManager.AppSettings["InternetCheckAddress"];

        private static ILog log = LogManager.GetLogger(typeof(MainForm));

        private Label lowerLeftLabel;
        private Label lowerRightLabel;
        private Panel bottomPanel;
        /// <summary>
        /// Last reply of the internet check, written only by PingGoogleIP.
        /// </summary>
        private PingReply pingGoogleReply;
        private Thread pingGoogleThread;

        /// <summary>
        /// One grid per syslog device. Slots belonging to ICMP devices stay null.
        /// </summary>
        private DataGridView[] dataGridView;
        private UdpClient udpClient;
        private Thread udpListenerThread;
        private Thread udpReaderThread;
        private Thread clientHeartbeatThread;

        /// <summary>
        /// Chart, chart area and series per ICMP device. Slots belonging to syslog devices stay
        /// null.
        /// </summary>
        private Chart[] latencyCharts;
        private ChartArea[] chartAreas;
        private Series[] serieses;

        /// <summary>
        /// One 50-sample window per ICMP device, oldest first. -1 marks a slot not yet filled, 0 a
        /// missed probe, and a positive value a round trip in milliseconds.
        /// </summary>
        private Queue<int>[] pingQueues;
        /// <summary>
        /// One ping thread per ICMP device. Each leaves its loop after its current sleep once its
        /// token is cancelled.
        /// </summary>
        private Thread[] deviceThreads;
        private TenantSettings tenantSettings;

        /// <summary>
        /// Source of login state, device lookups and server calls for every thread in this form.
        /// </summary>
        private SettingsManager setManager;

        private ServerHeartbeatInfo serverHeartbeatInfo;
        private ServerAuthorization serverAuthorization;
        /// <summary>
        /// Maps a syslog communication type to the field prefix that carries its event ID. Both UDP
        /// threads read it.
        /// </summary>
        private Dictionary<string, string> commTypeEventKeyWordPair = new Dictionary<string, string>();
        /// <summary>
        /// Maps an upper-case severity name to an "alpha, red, green, blue" string.
        /// UpdateDataGridView splits the string on commas and passes the four numbers to
        /// Color.FromArgb for the row background.
        /// </summary>
        private Dictionary<string, string> syslogSeverityColorPair = new Dictionary<string, string>();

        /// <summary>
        /// Pause between heartbeats in milliseconds; 3,600,000 ms is one hour. After each
        /// successful heartbeat it is replaced by the server's hour value converted to
        /// milliseconds.
        /// </summary>
        private int heartbeatInterval = 3600000;
        /// <summary>
        /// Token source whose token the ping threads read. Reload and logout call Cancel on it and
        /// then replace it, so threads started afterwards get an uncancelled token.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        private Ping ping = new Ping();
        /// <summary>
        /// Order matters. InitializeFileMenus creates menuStrip, which the View and Help menu
        /// methods append to. InitializeBottomLabels must run before InitializePingGoogle, whose
        /// thread writes lowerLeftLabel. ReadAppConfig asks the manager to read the syslog port
        /// before InitializeUdpClient binds the socket to GetSyslogPort. If that port is taken, the
        /// UdpClient constructor throws here. All worker threads start before the form is shown;
        /// the login dialog waits for Shown.
        /// </summary>
        public MainForm(SettingsManager manager)
        {
            InitializeComponent();
            // Reads the log4net settings from a file relative to the working directory, before the
            // first log call in the Initialize methods.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo("log4net.config"));
            this.setManager = manager;
            // Replaces the resource icon set in InitializeComponent with one read from a file in
            // the working directory. If the file is missing, the Icon constructor throws.
            this.Icon = new Icon("EvtaRix.ico");
            // Replaces the source created by the field initializer. The device ping threads later
            // read their token from this field.
            this.cts = new CancellationTokenSource();
            InitializeCommTypeEventKeyWordPair();
            InitializeSyslogSeverityColorPair();
            InitializeFileMenus();
            InitializeViewMenus();
            InitializeHelpMenus();
            InitializeBottomLabels();
            InitializePingGoogle();
            ReadAppConfig();
            ReadProcessorInfo();
            ReadOSInfo();
            InitializeUdpClient();
            StartUdpListener();
            StartClientHeartbeat();
            // Shown fires after the form is first displayed, so the login dialog opens centred on
            // a visible parent.
            this.Shown += ShowLoginPage;

        }
        /// <summary>
        /// Follows the same path as the Login menu item.
        /// </summary>
        private void ShowLoginPage(object sender, EventArgs e)
        {
            FileMenuLoginClicked();
        }
        private void InitializeCommTypeEventKeyWordPair()
        {
            // Each value is the field prefix in which that firewall type carries its event ID.
            // Keys must match what GetCommTypeSyslog returns.
            commTypeEventKeyWordPair.Add("SYSLOG_SONIC_FW", "m=");
            commTypeEventKeyWordPair.Add("SYSLOG_FORTI_FW", "logid=");
            commTypeEventKeyWordPair.Add("SYSLOG_SOPHOS_FW", "log_id=");
        }
        /// <summary>
        /// Keys are the eight syslog severity names in upper case; lookups upper-case the parsed
        /// severity first. Every value has full alpha.
        /// </summary>
        private void InitializeSyslogSeverityColorPair()
        {
            syslogSeverityColorPair.Add("EMERGENCY", "255, 247, 202, 156");
            syslogSeverityColorPair.Add("ALERT", "255, 247, 206, 156");
            syslogSeverityColorPair.Add("CRITICAL", "255, 250, 221, 170");
            syslogSeverityColorPair.Add("ERROR", "255, 250, 239, 170");
            syslogSeverityColorPair.Add("WARNING", "255, 245, 240, 206");
            syslogSeverityColorPair.Add("NOTICE", "255, 234, 245, 206");
            syslogSeverityColorPair.Add("INFORMATION", "255, 206, 245, 231");
            syslogSeverityColorPair.Add("DEBUG", "255, 206, 232, 245");
        }
        /// <summary>
        /// Creates menuStrip and the Application menu with Login, Registered Devices, Settings,
        /// Logout and Exit. SuspendLayout and ResumeLayout batch the layout work, and PerformLayout
        /// applies it once at the end.
        /// </summary>
        private void InitializeFileMenus()
        {
            log.Debug("Initializing File menus");
            // Initialize menus (file menu)
            menuStrip = new MenuStrip();
            fileMenuItem = new ToolStripMenuItem();

            this.SuspendLayout();

            // menuStrip
            menuStrip.Items.AddRange(new ToolStripItem[] { fileMenuItem });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(800, 24);
            menuStrip.TabIndex = 1;
            menuStrip.Text = "menuStrip";

            // fileMenuItem (file menu)
            fileMenuItem.Name = "fileMenuItem";
            fileMenuItem.Size = new Size(45, 20);
            fileMenuItem.Text = "Application";

            /// application menu login
            this.menuItemLogin = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemLogin.Name = "login";
            this.menuItemLogin.Text = "Login";
            this.menuItemLogin.Click += (sender, e) => FileMenuLoginClicked();
            // The Login item is enabled while nobody is logged in. Later, FileMenuLoginEnable
            // changes it from outside this method.
            if (setManager.GetCurrentLoggedinEmail() == null)
            {
                this.menuItemLogin.Enabled = true;
            }
            fileMenuItem.DropDownItems.Add(menuItemLogin);

            /// application menu devices
            this.menuItemRegDevices = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemRegDevices.Name = "RegDevices";
            this.menuItemRegDevices.Text = "Registered Devices";
            this.menuItemRegDevices.Click += (sender, e) => FileMenuRegDevicesClicked();
            fileMenuItem.DropDownItems.Add(menuItemRegDevices);

            /// application menu settings
            this.menuItemSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemSettings.Name = "settings";
            this.menuItemSettings.Text = "Settings";
            this.menuItemSettings.Click += (sender, e) => FileMenuSettingsClicked();
            fileMenuItem.DropDownItems.Add(menuItemSettings);

            /// application menu logout
            ToolStripMenuItem menuItemLogout = new System.Windows.Forms.ToolStripMenuItem();
            menuItemLogout.Name = "logout";
            menuItemLogout.Text = "Logout";
            menuItemLogout.Click += (sender, e) => FileMenuLogoutClicked();
            fileMenuItem.DropDownItems.Add(menuItemLogout);

            /// application menu exit
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemExit.Name = "exit";
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += (sender, e) => FileMenuExitClicked();
            fileMenuItem.DropDownItems.Add(menuItemExit);

            // Form settings (parent form MainForm)
            this.ClientSize = new System.Drawing.Size(1280, 900);
            this.Controls.Add(menuStrip);
            this.MainMenuStrip = menuStrip;
            this.Name = "MainForm";
            this.Text = "Agent Application";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Creates the View Device menu and displayPanel. The menu stays empty until
        /// InitializeViewMenusDynamicComponents adds one item per device; displayPanel fills the
        /// form and hosts the device panels.
        /// </summary>
        private void InitializeViewMenus()
        {
            log.Debug("Initializing View menus");
            displayPanel = new Panel();
            viewMenuItem = new ToolStripMenuItem();
            this.SuspendLayout();

            // displayPanel
            displayPanel.Dock = DockStyle.Fill;
            displayPanel.Location = new Point(0, 24);
            displayPanel.Name = "displayPanel";

            displayPanel.TabIndex = 0;
            displayPanel.Padding = new Padding(10, 40, 10, 20);

            menuStrip.Items.AddRange(new ToolStripItem[] { viewMenuItem });

            // viewMenuItem
            viewMenuItem.Name = "viewMenuItem";
            viewMenuItem.Size = new Size(45, 20);
            viewMenuItem.Text = "View Device";

            this.Controls.Add(displayPanel);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Adds the Help menu with one Info item, which opens HelpAbout.
        /// </summary>
        private void InitializeHelpMenus()
        {
            log.Debug("Initializing Help menus");

            helpMenuItem = new ToolStripMenuItem();
            this.SuspendLayout();

            menuStrip.Items.AddRange(new ToolStripItem[] { helpMenuItem });

            // helpMenuItem

            helpMenuItem.Name = "helpMenuItem";
            helpMenuItem.Size = new Size(45, 20);
            helpMenuItem.Text = "Help";

            ToolStripMenuItem helpInfo = new System.Windows.Forms.ToolStripMenuItem();
            helpInfo.Name = "info";
            helpInfo.Text = "Info";
            helpInfo.Click += (sender, e) => HelpMenuInfoClicked();
            helpMenuItem.DropDownItems.Add(helpInfo);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Builds the bottom strip. The left label shows internet status from PingGoogleIP, and the
        /// right label shows notices from the heartbeat thread.
        /// </summary>
        private void InitializeBottomLabels()
        {
            // Create a panel for the bottom strip
            bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.Height = 20; // Adjust height as needed

            bottomPanel.BackColor = Color.Transparent;

            // Create the lower left label
            lowerLeftLabel = new Label();
            lowerLeftLabel.Font = new System.Drawing.Font("Arial", 11);
            lowerLeftLabel.Text = "";
            lowerLeftLabel.AutoSize = true;

            // Create the lower right label
            lowerRightLabel = new Label();
            lowerRightLabel.Font = new System.Drawing.Font("Arial", 11);
            lowerRightLabel.AutoSize = true;

            // Add controls to the bottom panel
            bottomPanel.Controls.Add(lowerLeftLabel);
            bottomPanel.Controls.Add(lowerRightLabel);

            // Position the labels within the panel
            lowerLeftLabel.Location = new Point(10, bottomPanel.Height / 2 - lowerLeftLabel.Height / 2);
            // The right label starts at x=500 and is centred only when MainForm_Resize runs.
            lowerRightLabel.Location = new Point(500, bottomPanel.Height / 2 - lowerRightLabel.Height / 2);

            // Add the bottom panel to the main form (or a specific container)
            this.Controls.Add(bottomPanel);

            // Keeps both labels placed as the form is resized.
            this.Resize += MainForm_Resize;

        }
        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Update label positions on form resize
            lowerLeftLabel.Location = new Point(10, bottomPanel.Height / 2 - lowerLeftLabel.Height / 2);
            CenterLowerRightLabel();
        }
        /// <summary>
        /// Centres the label in bottomPanel. Example: a panel 1264 wide and a label 300 wide give x
        /// = (1264 - 300) / 2 = 482. This runs only on resize, so text set later keeps this x until
        /// the next resize.
        /// </summary>
        private void CenterLowerRightLabel()
        {
            //  Adjust the positioning if you want different alignment
            lowerRightLabel.Location = new Point((bottomPanel.ClientSize.Width - lowerRightLabel.Width) / 2,
                                                   (bottomPanel.ClientSize.Height - lowerRightLabel.Height) / 2);
        }
        /// <summary>
        /// Rebuilds every per-device view from the tenant settings. The arrays are sized from
        /// GetDeviceCountTenant and filled by walking tenantSettings.devices in order, so device i
        /// in the list owns slot i in every array, and setManager is later queried with that same
        /// index. It creates controls, so it has to run on the UI thread; ResetUpdatePanel calls it
        /// there after a fresh token source exists.
        /// </summary>
        public void InitializeViewMenusDynamicComponents()
        {
            numberOfDevices = setManager.GetDeviceCountTenant();
            panels = new Panel[numberOfDevices];
            dataGridView = new DataGridView[numberOfDevices];

            latencyCharts = new Chart[numberOfDevices];
            chartAreas = new ChartArea[numberOfDevices];
            serieses = new Series[numberOfDevices];

            pingQueues = new Queue<int>[numberOfDevices];
            menuItem = new ToolStripMenuItem[numberOfDevices];
            deviceThreads = new Thread[numberOfDevices];

            // Stored in the field; ResetUpdatePanel reloads it before calling this method.
            tenantSettings = setManager.GetTenantSettings();

            int deviceIndex = 0;
            if (tenantSettings.devices != null)
            {
                foreach (Device device in tenantSettings.devices)
                {
                    // An ICMP device gets a latency chart and its own ping thread; any other
                    // communication type gets a syslog grid.
                    if (device.communicationType == "ICMP_PING")
                    {
                        CreatePanelWithPingChart(deviceIndex, device.friendlyName, device.ipAddress, device.pingEventSetting.probeIntervalInSec);
                        // probeIntervalInSec becomes milliseconds for Thread.Sleep, so 5 s gives
                        // 5000 ms. The success and missed counts are passed through unchanged.
                        deviceThreads[deviceIndex] = new Thread(() => PingDevice(deviceIndex, device.ipAddress, device.pingEventSetting.probeIntervalInSec * 1000, device.pingEventSetting.successfulIntervalCount, device.pingEventSetting.missedIntervalCount, cts.Token));
                        // Background threads do not keep the process alive after the form closes.
                        deviceThreads[deviceIndex].IsBackground = true;
                        deviceThreads[deviceIndex].Start();
                        // The loop pauses one second after starting each ping thread, so building
                        // the views blocks the calling thread for about one second per ICMP
                        // device.
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        CreatePanelWithDataGridView(deviceIndex, device.friendlyName, device.ipAddress);
                    }
                    deviceIndex++;
                }
            }
            // Shows the first device's panel. The others stay hidden until they are picked from
            // View Device.
            if (panels.Length != 0)
            {
                ShowPanel(panels[0]);
            }
        }

        /// <summary>
        /// Builds a hidden panel holding a title label and a three-column, unsortable grid for
        /// syslog rows, and adds a View Device entry that shows the panel.
        /// </summary>
        private void CreatePanelWithDataGridView(int deviceIndex, string deviceName, string deviceIP)
        {
            dataGridView[deviceIndex] = new DataGridView();

            Panel panel = new Panel
            {
                Name = "panel" + deviceIndex.ToString(),
                Dock = DockStyle.Fill,
                Visible = false
            };
            Label label = new Label
            {
                Text = deviceName + " (" + deviceIP + ")",
                Dock = DockStyle.Top,
                Font = new Font("Arial", 14, FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            dataGridView[deviceIndex].Dock = DockStyle.Fill;
            dataGridView[deviceIndex].RowHeadersVisible = false;
            dataGridView[deviceIndex].EnableHeadersVisualStyles = false;
            // Without the blank new-row line, Rows[0] is always the first real event row, which
            // UpdateDataGridView reads for the selection colour.
            dataGridView[deviceIndex].AllowUserToAddRows = false;

            dataGridView[deviceIndex].ColumnCount = 3;
            dataGridView[deviceIndex].Columns[0].Name = "Severity";
            dataGridView[deviceIndex].Columns[1].Name = "Date/Time";
            dataGridView[deviceIndex].Columns[2].Name = "Syslog Event";

            dataGridView[deviceIndex].Columns[0].Width = 100;
            dataGridView[deviceIndex].Columns[1].Width = 100;
            dataGridView[deviceIndex].Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;


            dataGridView[deviceIndex].Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            dataGridView[deviceIndex].Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
            dataGridView[deviceIndex].Columns[2].SortMode = DataGridViewColumnSortMode.NotSortable;

            // The Fill grid is added before the Top label. Docking lays out the later-added
            // control first, so the label takes the top strip and the grid fills the rest.
            // Reversing the order would let the grid cover the label.
            panel.Controls.Add(dataGridView[deviceIndex]);
            panel.Controls.Add(label);
            displayPanel.Controls.Add(panel);
            panels[deviceIndex] = panel;

            menuItem[deviceIndex] = new ToolStripMenuItem
            {
                Name = "menuItem" + deviceIndex.ToString(),
                Text = deviceName
            };

            // The handler captures this panel object rather than the index, so it always shows its
            // own device.
            menuItem[deviceIndex].Click += (sender, e) => ShowPanel(panel);
            viewMenuItem.DropDownItems.Add(menuItem[deviceIndex]);
        }

        /// <summary>
        /// Hides every panel in the array and then shows the chosen one.
        /// </summary>
        private void ShowPanel(Panel panelToShow)
        {
            foreach (Panel panel in panels)
            {
                panel.Visible = false;
            }
            panelToShow.Visible = true;
        }

        /// <summary>
        /// Builds a hidden panel with a latency chart, an X axis spanning 50 slots, and a balloon
        /// tooltip giving the probe interval. PingDevice later fills in the 50 points and the time
        /// labels.
        /// </summary>
        private void CreatePanelWithPingChart(int deviceIndex, string deviceName, string deviceIP, int pingInterval)
        {
            latencyCharts[deviceIndex] = new Chart();
            chartAreas[deviceIndex] = new ChartArea();
            serieses[deviceIndex] = new Series();

            Panel panel = new Panel
            {
                Name = "panel" + deviceIndex.ToString(),
                Dock = DockStyle.Fill,
                Visible = false
            };

            latencyCharts[deviceIndex].Dock = DockStyle.Fill;

            // Chart title
            System.Windows.Forms.DataVisualization.Charting.Title titleDevWithIP = new System.Windows.Forms.DataVisualization.Charting.Title();
            titleDevWithIP.Font = new Font("Arial", 14, FontStyle.Bold);
            titleDevWithIP.Text = deviceName + " (" + deviceIP + ")";
            latencyCharts[deviceIndex].Titles.Add(titleDevWithIP);

            // Style
            latencyCharts[deviceIndex].BorderlineColor = System.Drawing.SystemColors.WindowFrame;

            // Chart area 
            // X-Axis
            chartAreas[deviceIndex].AxisX.IsLabelAutoFit = false;
            chartAreas[deviceIndex].AxisX.MajorGrid.Enabled = false;
            chartAreas[deviceIndex].AxisX.MajorTickMark.Enabled = false;
            // The range 0 to 50 holds the 50 points at X = 0..49 that PingDevice adds.
            chartAreas[deviceIndex].AxisX.Maximum = 50;
            chartAreas[deviceIndex].AxisX.Minimum = 0;
            chartAreas[deviceIndex].AxisX.Title = "Time";
            chartAreas[deviceIndex].AxisX.TitleFont = new Font("Arial", 12, FontStyle.Regular);

            // Y-Axis
            chartAreas[deviceIndex].AxisY.MajorGrid.Enabled = false;
            chartAreas[deviceIndex].AxisY.MajorTickMark.Enabled = false;
            chartAreas[deviceIndex].AxisY.Title = "Latency (milliseconds) ";
            chartAreas[deviceIndex].AxisY.TitleFont = new Font("Arial", 12, FontStyle.Regular);

            // Style
            chartAreas[deviceIndex].BorderColor = Color.Transparent;

            latencyCharts[deviceIndex].ChartAreas.Add(chartAreas[deviceIndex]);

            // LatencyChart
            latencyCharts[deviceIndex].Location = new Point(0, 0);
            latencyCharts[deviceIndex].Name = "LatencyChart";
            serieses[deviceIndex].ChartArea = "ChartArea1";
            serieses[deviceIndex].CustomProperties = "IsXAxisQuantitative=False";
            serieses[deviceIndex].Legend = "Legend1";
            serieses[deviceIndex].Name = "Series1";
            serieses[deviceIndex].ShadowColor = Color.White;
            serieses[deviceIndex].XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Int32;
            serieses[deviceIndex].YValuesPerPoint = 4;
            serieses[deviceIndex].YValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Int32;
            latencyCharts[deviceIndex].Series.Add(serieses[deviceIndex]);
            latencyCharts[deviceIndex].TabIndex = 1;
            latencyCharts[deviceIndex].Text = "chart2";
            panel.Controls.Add(latencyCharts[deviceIndex]);

            // Add tooltip for latency chart
            ToolTip tip = new ToolTip();
            tip.Active = true;
            tip.AutoPopDelay = 4000;
            tip.InitialDelay = 600;
            tip.IsBalloon = true;
            tip.ToolTipIcon = ToolTipIcon.Info;
            tip.ToolTipTitle = "ICMP Settings";
            tip.SetToolTip(latencyCharts[deviceIndex], "Device name: " + deviceName + "\n" + "Ping probe interval: " + pingInterval.ToString() + " seconds.");
            // Released with its chart when a reload disposes the old panels.
            latencyCharts[deviceIndex].Disposed += (sender, e) => tip.Dispose();

            displayPanel.Controls.Add(panel);

            panels[deviceIndex] = panel;

            menuItem[deviceIndex] = new ToolStripMenuItem
            {
                Name = "menuItem" + deviceIndex.ToString(),
                Text = deviceName
            };

            menuItem[deviceIndex].Click += (sender, e) => ShowPanel(panel);
            viewMenuItem.DropDownItems.Add(menuItem[deviceIndex]);
        }

        /// <summary>
        /// Runs on its own thread for each ICMP device. It seeds the chart with 50 empty points and
        /// time labels; then, if the device is active, it pings every pingInterval milliseconds
        /// until the token is cancelled. Successes and misses are counted in unbroken runs. A run
        /// of successCountSettings replies reports state "1", and a run of missedCountSettings
        /// misses reports "0", each only when the state changes. For an inactive device the method
        /// returns after drawing the empty chart.
        /// </summary>
        private void PingDevice(int deviceIndex, string deviceIP, int pingInterval, int successCountSettings, int missedCountSettings, CancellationToken token)
        {
            int consecutiveFailures = 0;
            int consecutiveSuccess = 0;
            bool pingResult = false;
            // Local, so that each device's thread reads its own reply.
            PingReply pingReply = null;
            // Starts as true, so the first completed run of successes reports the device as up
            // even when no miss came before it.
            bool missedEventLogged = true;          // used to log missed event only once 

            // initializing
            int numSegments = 10;
            int indexPerSegments = 50 / numSegments;

            pingQueues[deviceIndex] = new Queue<int>();
            // Each slot starts at -1 (empty), with a matching chart point that has no Y value, so
            // the chart has all 50 points before the first probe.
            for (int j = 0; j < 50; j++)
            {
                pingQueues[deviceIndex].Enqueue(-1);

                // Add an empty data point
                latencyCharts[deviceIndex].Series[0].Points.Add(new double[] { });  // Adding an empty point to the series
            }

            // Calculate and set custom labels for the X-axis
            for (int customIndex = 0; customIndex < numSegments; customIndex++)
            {
                // Age of the label in seconds. pingInterval / 1000 is integer division, so 1500 ms
                // counts as 1 s. Example with 6000 ms: customIndex 0 gives 5*6*10 = 300 s, shown
                // as "-5m 0s"; customIndex 9 gives 5*6*1 = 30 s, shown as "-30s".
                int totalSeconds = indexPerSegments * (pingInterval / 1000) * (numSegments - customIndex); // Calculate the total seconds from the current index
                string timeString;
                int minutes = totalSeconds / 60;                                                           // Extract the minutes
                int seconds = totalSeconds % 60;                                                           // Extract the seconds 
                // Format the time string in "-mm:ss" format
                if (minutes == 0)
                {
                    timeString = "-" + seconds.ToString() + "s";
                }
                else
                {
                    timeString = "-" + minutes.ToString() + "m " + seconds.ToString() + "s";
                }
                // The label spans X from 0 to customIndex*10, so its centre falls at slot
                // customIndex*5. That slot is about (10 - customIndex)*5 probes before the newest
                // slot 49, which matches the age computed above.
                latencyCharts[deviceIndex].ChartAreas[0].Axes[0].CustomLabels.Add(0, customIndex * 2 * indexPerSegments, timeString);
            }

            // Checked once. An inactive device never probes, and a change in activity takes effect
            // only when the views are rebuilt.
            if (setManager.IsRegisteredDeviceActive(deviceIndex))       // Check if the device thread is required to be ON (Active)
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        using (Ping pingSender = new Ping())
                        {
                            // Each probe uses a fresh Ping with a 2000 ms timeout. A timeout or an
                            // unreachable host returns a non-Success status, and a PingException
                            // is caught below and counted as a miss.
                            pingReply = pingSender.Send(deviceIP, 2000);
                        }
                        if (pingReply.Status == IPStatus.Success)
                        {
                            pingResult = true;
                        }
                        else
                        {
                            pingResult = false;
                        }
                    }
                    catch (PingException ex)
                    {
                        log.Debug("PingDevice " + ex.Message);
                        pingResult = false;
                    }
                    if (pingResult)
                    {
                        // Any success clears the miss count, and any miss clears the success count
                        // below, so only unbroken runs can reach a threshold.
                        consecutiveFailures = 0;
                        consecutiveSuccess++;
                        // Example with successCountSettings 3: replies one and two are only
                        // counted; the third reaches the threshold, reports "1" if the last state
                        // was down and the device is enabled for ICMP events, then restarts the
                        // count. A setting of 1 or less fires on every reply.
                        if (consecutiveSuccess >= successCountSettings)
                        {
                            // Call server API - (i) when latency event found and missed event (before) has occured  (ii) when latency event found and missed event (before) not occurred                            
                            if (missedEventLogged && setManager.IsRegisteredICMPdeviceEnabled(deviceIP))
                            {
                                setManager.ServerEventAPI("ICMP_PING", deviceIP, setManager.GetDeviceId(deviceIndex), "1", setManager.GetUTCTime(), "");
                            }
                            // The state flips whether or not the event was actually sent.
                            missedEventLogged = false;
                            consecutiveSuccess = 0;
                        }
                    }
                    else
                    {
                        consecutiveSuccess = 0;
                        consecutiveFailures++;
                        // Example with missedCountSettings 2: two misses in a row report "0" if
                        // the last state was up, then the count restarts.
                        if (consecutiveFailures >= missedCountSettings)
                        {
                            // Call server API - (i) when latency event NOT found and missed event (before) has NOT occurred  (ii) when latency event NOT found and missed event (before) occurred
                            if (!missedEventLogged && setManager.IsRegisteredICMPdeviceEnabled(deviceIP))
                            {
                                setManager.ServerEventAPI("ICMP_PING", deviceIP, setManager.GetDeviceId(deviceIndex), "0", setManager.GetUTCTime(), "");
                            }
                            missedEventLogged = true;
                            consecutiveFailures = 0;
                        }
                    }
                    // 0 is the chart's marker for a miss, so a successful reply under 1 ms is
                    // drawn as 1 ms. Replies are bounded by the 2000 ms timeout, so the int.Parse
                    // in UpdatePingLatencySafe cannot overflow.
                    long currentLatency = pingResult ? Math.Max(pingReply.RoundtripTime, 1) : 0;
                    // The latency is passed as text to match safeCallDelegatePingLatency.
                    UpdatePingLatencySafe(currentLatency.ToString(), deviceIndex, token);
                    // The sleep comes after the probe, so one cycle lasts pingInterval plus the
                    // probe time, which can add up to 2000 ms. Cancellation is noticed only once
                    // the sleep ends.
                    Thread.Sleep(pingInterval);
                }
            }

        }

        /// <summary>
        /// Called from ping threads. Invoke is synchronous, so the ping thread waits until the
        /// chart has been updated on the thread that created it. The form, not the chart, is
        /// asked, and the token is read on that thread: a reload or logout cancels it before the
        /// per-device arrays are replaced, so a cancelled thread never indexes the new ones.
        /// </summary>
        private void UpdatePingLatencySafe(string latency, int deviceIndex, CancellationToken token)
        {
            // InvokeRequired required compares the thread ID of the calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.InvokeRequired)
            {
                // Invoke runs this same method on the UI thread with the same arguments; there
                // InvokeRequired is false and the else branch does the work.
                safeCallDelegatePingLatency d = new safeCallDelegatePingLatency(UpdatePingLatencySafe);
                this.Invoke(d, new object[] { latency, deviceIndex, token });
            }
            else if (!token.IsCancellationRequested)
            {
                // Parses the text back to an int.
                UpdatePingLatency(int.Parse(latency), deviceIndex);
                latencyCharts[deviceIndex].Invalidate();
            }
        }

        /// <summary>
        /// Shifts the window by one: drops the oldest sample, appends the newest at slot 49, then
        /// rewrites all 50 points so each point shows the sample now at its index.
        /// </summary>
        private void UpdatePingLatency(int latency, int deviceIndex)                    // update the chart
        {
            pingQueues[deviceIndex].Dequeue();
            pingQueues[deviceIndex].Enqueue(latency);

            // The Y axis top is the largest sample plus 4 ms, so a window peaking at 37 ms gives a
            // top of 41. When the window holds only misses and empty slots, the maximum is 0 and
            // the top is 4.
            int yAxisMaxValue = pingQueues[deviceIndex].Max();
            //  Update the chart
            for (int i = 0; i < pingQueues[deviceIndex].Count; i++)
            {
                int value = pingQueues[deviceIndex].ElementAt(i);
                if (value == 0)         // 0 ms = missed
                {
                    latencyCharts[deviceIndex].Series[0].Points[i].Color = Color.Red;
                    // With the chart's default column type each point is a bar. A miss becomes a
                    // red bar 0.1 high, which stays visible without stretching the axis.
                    latencyCharts[deviceIndex].Series[0].Points[i].SetValueXY(i, new double[] { 0.1 });  // x-axis 0.1 to make a thin red vertical line
                }
                else if (value < 0)     // -1 ms = empty
                {
                    // Unfilled slots get height 0 and keep their default colour.
                    latencyCharts[deviceIndex].Series[0].Points[i].SetValueXY(i, new double[] { 0 });     // 0 for y-axis to make empty space
                }
                else
                {
                    latencyCharts[deviceIndex].Series[0].Points[i].Color = Color.Green;
                    latencyCharts[deviceIndex].Series[0].Points[i].SetValueXY(i, new double[] { value });
                }
                // The same value is assigned on every pass of the loop.
                latencyCharts[deviceIndex].ChartAreas[0].AxisY.Maximum = yAxisMaxValue + 4;
            }
        }
        /// <summary>
        /// Asks the settings manager to load the server URI, the syslog port and the app version.
        /// The constructor runs it before the UDP socket is opened.
        /// </summary>
        private void ReadAppConfig()
        {
            setManager.ReadServerURI();
            setManager.ReadSyslogPort();
            setManager.ReadAgentAppVersionInfo();
        }
        /// <summary>
        /// Gathers the OS name, version and installed memory, logs each, and passes them to the
        /// settings manager.
        /// </summary>
        private void ReadOSInfo()
        {
            string os = "";
            string osVer = "";
            string memory = "";

            os = GetOperatingSystemInfo();
            osVer = GetOSVersion();
            memory = FormatBytes(GetTotalPhysicalMemory());

            log.Debug("OS: " + os);
            log.Debug("OS Version: " + osVer);
            log.Debug("Memory: " + memory);

            setManager.SetOperatingSystemInfo(os, osVer, memory);
        }
        /// <summary>
        /// Only logs the processor count and bitness; nothing is stored.
        /// </summary>
        private void ReadProcessorInfo()
        {
            log.Debug("Processor: " + Environment.ProcessorCount + " logical processors, " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
        }
        private string GetOperatingSystemInfo()
        {
            return new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName;
        }
        private string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }
        private ulong GetTotalPhysicalMemory()
        {
            return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
        }
        /// <summary>
        /// Picks the largest unit the value strictly exceeds, starting at GB (1024^3). Example:
        /// 17,179,869,184 bytes is 16 × 1024^3 and gives "16 GB", while exactly 1,073,741,824 bytes
        /// is not greater than 1 GB and gives "1024 MB". "##.##" shows at most two decimals and
        /// drops trailing zeros. Values of 0 or 1 byte fall through to "0 Bytes".
        /// </summary>
        static string FormatBytes(ulong bytes)
        {
            string[] suffix = { "GB", "MB", "KB", "Bytes" };
            ulong unit = (ulong)Math.Pow(1024, suffix.Length - 1);
            foreach (string s in suffix)
            {
                if (bytes > unit)
                {
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, unit), s);
                }
                unit /= 1024;
            }

            return "0 Bytes";
        }

        /// <summary>
        /// Binds to the configured syslog port on all local addresses. The listener thread is its
        /// only reader and closes it when that thread exits.
        /// </summary>
        private void InitializeUdpClient()
        {
            udpClient = new UdpClient(setManager.GetSyslogPort());
        }
        /// <summary>
        /// Starts the producer and consumer threads around messageQueue, both as background
        /// threads.
        /// </summary>
        private void StartUdpListener()
        {
            udpListenerThread = new Thread(ListenForUdpPackets);
            udpListenerThread.IsBackground = true;
            udpListenerThread.Start();

            udpReaderThread = new Thread(ReadUdpPacketsFromBuffer);
            udpReaderThread.IsBackground = true;
            udpReaderThread.Start();
        }
        /// <summary>
        /// Producer loop. It blocks in Receive, decodes each datagram as ASCII, and buffers it only
        /// when someone is logged in, the sender's IP belongs to a registered device, an event ID
        /// of 0 or more parses, and the device is registered for that ID. Any other packet is
        /// dropped. Only a SocketException is caught: it ends the loop, and the finally block
        /// closes the socket, so no further syslog is received.
        /// </summary>
        private void ListenForUdpPackets()
        {
            int syslogEventId = -1;
            try
            {
                // Receive overwrites this endpoint with the sender of each datagram, and that
                // address is the key for the device lookups.
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    Byte[] receivedBytes = udpClient.Receive(ref remoteEndPoint);
                    // ASCII decoding turns any byte above 127 into '?'.
                    string syslog = Encoding.ASCII.GetString(receivedBytes);
                    syslogEventId = -1;

                    if (setManager.GetCurrentLoggedinEmail() != null)
                    {
                        if (setManager.GetDeviceIndex(remoteEndPoint.Address.ToString()) != -1)
                        {
                            string commType = setManager.GetCommTypeSyslog(remoteEndPoint.Address.ToString());
                            string eventKeyWord = commTypeEventKeyWordPair[commType];

                            if (commType == "SYSLOG_SONIC_FW")
                            {
                                // A Sonic ID is the int after "m=" up to the next space, so "m=97
                                // " gives 97. A value that is not an int gives -1.
                                syslogEventId = ParseSonicEventId(syslog, eventKeyWord);
                            }
                            else if (commType == "SYSLOG_SOPHOS_FW")
                            {
                                string logId = ParseSophosLogId(syslog, eventKeyWord);
                                // Sophos IDs keep only the last five characters, without leading
                                // zeros. Example: log_id=010101600001 gives "00001", then 1. A
                                // tail of all zeros trims to empty and leaves syslogEventId at -1,
                                // so the message is dropped. The "error" string from
                                // ParseSophosLogId fails TryParse and gives -1.
                                string lastFiveChars = TakeLastChars(logId, 5).TrimStart('0');
                                if (!string.IsNullOrEmpty(lastFiveChars))
                                {
                                    syslogEventId = int.TryParse(lastFiveChars, out int parsedEventId) ? parsedEventId : -1;
                                }
                            }
                            else if (commType == "SYSLOG_FORTI_FW")
                            {
                                string logId = ParseFortiLogId(syslog, eventKeyWord);
                                // Forti keeps the last six characters without leading zeros.
                                // Example: logid="0100032001" comes back from ParseFortiLogId as
                                // 0100032001, then becomes "032001", then 32001. An all-zero tail
                                // or "error" leaves syslogEventId at -1.
                                string lastSixChars = TakeLastChars(logId, 6).TrimStart('0');
                                if (!string.IsNullOrEmpty(lastSixChars))
                                {
                                    syslogEventId = int.TryParse(lastSixChars, out int parsedEventId) ? parsedEventId : -1;
                                }
                            }
                        }
                        // A Sonic ID of 0 passes this check; for the other types a zero ID was
                        // already trimmed to empty above.
                        if (syslogEventId >= 0)
                        {
                            if (setManager.IsRegisteredDeviceAndSyslogEvent(remoteEndPoint.Address.ToString(), syslogEventId))
                            {
                                // Only the IP and the raw text are stored; the reader parses the
                                // ID again from the text.
                                WriteToBuffer(remoteEndPoint.Address.ToString() + delimiterIpSyslog + syslog);
                            }
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                log.Error(ex.Message);
            }
            finally
            {
                udpClient.Close();
            }
        }
        /// <summary>
        /// Enqueues under the mutex and trims the queue to MESSAGEQUEUE_BUFFER_SIZE. A burst that
        /// arrives while the reader is busy keeps the newest 100 entries and loses the older ones.
        /// </summary>
        public static void WriteToBuffer(String message)
        {
            mutex.WaitOne();
            try
            {
                messageQueue.Enqueue(message);
                if (messageQueue.Count > MESSAGEQUEUE_BUFFER_SIZE)
                {
                    // If the queue size exceeds the desired maximum, remove the oldest message
                    messageQueue.Dequeue();
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Consumer loop. Every 500 ms it takes the mutex and drains the whole queue. For each
        /// entry it splits off the IP, parses the event ID and a user/message text again, checks
        /// the device/event registration again, and posts the event with ServerEventAPI. A grid row
        /// is added only when the server answers 200 OK. The mutex is held across the server calls
        /// and the grid update, so WriteToBuffer on the listener waits until the drain ends.
        /// </summary>
        public void ReadUdpPacketsFromBuffer()
        {
            int syslogEventId = -1;
            string syslogEventUserMessage = "";
            while (true)
            {
                mutex.WaitOne();
                try
                {
                    while (messageQueue.Count > 0)
                    {
                        // Login state is checked per entry, so a logout in the middle of a drain
                        // drops the rest of the entries.
                        if (setManager.GetCurrentLoggedinEmail() != null)
                        {
                            string syslogMessage = messageQueue.Dequeue();
                            syslogEventId = -1;
                            // Splits at the first delimiter: "<ip>#<134>m=97 pri=6 ..." gives
                            // deviceIP "<ip>" and syslog "<134>m=97 pri=6 ...".
                            int delimiterIndex = syslogMessage.IndexOf(delimiterIpSyslog);
                            string deviceIP = syslogMessage.Substring(0, delimiterIndex);
                            string syslog = syslogMessage.Substring(delimiterIndex + 1);

                            // The index picks the grid slot and the device ID that are sent with
                            // the event.
                            int deviceIndex = setManager.GetDeviceIndex(deviceIP);
                            string commType = setManager.GetCommTypeSyslog(deviceIP);
                            string eventKeyWord = commTypeEventKeyWordPair[commType];

                            if (commType == "SYSLOG_SONIC_FW")
                            {
                                syslogEventId = ParseSonicEventId(syslog, eventKeyWord);
                                // Sonic sends "User <name> - <msg>". When usr is absent the text
                                // starts with " - ", and when msg is absent it ends with " - ".
                                syslogEventUserMessage = ExtractEventUser(syslog) + " - " + ExtractEventMessage(syslog);
                            }
                            else if (commType == "SYSLOG_SOPHOS_FW")
                            {
                                string logId = ParseSophosLogId(syslog, eventKeyWord);
                                string lastFiveChars = TakeLastChars(logId, 5).TrimStart('0');
                                if (!string.IsNullOrEmpty(lastFiveChars))
                                {
                                    syslogEventId = int.TryParse(lastFiveChars, out int parsedEventId) ? parsedEventId : -1;
                                }
                                // Sophos events are sent with an empty user message.
                                syslogEventUserMessage = "";
                            }
                            else if (commType == "SYSLOG_FORTI_FW")
                            {
                                string logId = ParseFortiLogId(syslog, eventKeyWord);
                                string lastSixChars = TakeLastChars(logId, 6).TrimStart('0');
                                if (!string.IsNullOrEmpty(lastSixChars))
                                {
                                    syslogEventId = int.TryParse(lastSixChars, out int parsedEventId) ? parsedEventId : -1;
                                }
                                // Forti sends only the text of the msg field.
                                syslogEventUserMessage = ExtractEventMessage(syslog);
                            }


                            if (syslogEventId >= 0)
                            {
                                if (setManager.IsRegisteredDeviceAndSyslogEvent(deviceIP, syslogEventId))
                                {
                                    // The logged entry still carries the IP prefix.
                                    log.Info("Raw Message: " + syslogMessage);
                                    var resp = setManager.ServerEventAPI(commType, deviceIP, setManager.GetDeviceId(deviceIndex), syslogEventId.ToString(), setManager.GetUTCTime(), syslogEventUserMessage);
                                    // Rows are added only for events the server accepted with 200.
                                    // Any other status leaves the grid as it is, and nothing is
                                    // retried.
                                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                                    {
                                        UpdateGrid(deviceIndex, syslog);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Entries still buffered at logout are dropped, as the listener
                            // drops packets that arrive while no one is logged in.
                            messageQueue.Dequeue();
                        }
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
                // Sleeps after releasing the mutex, so the listener can enqueue in the meantime.
                Thread.Sleep(500);
            }
        }

        private void UpdateGrid(int deviceIndex, string syslogData)
        {
            UpdateGridSafe(deviceIndex, syslogData);
        }
        /// <summary>
        /// Invoke is synchronous: the reader thread, which still holds the mutex, waits until the
        /// row has been added on the UI thread.
        /// </summary>
        private void UpdateGridSafe(int deviceIndex, string syslogData)
        {
            // The form, not the grid, is asked: a reload may be replacing the grid array meanwhile.
            if (this.InvokeRequired)
            {
                safeCallDelegatesGridView d = new safeCallDelegatesGridView(UpdateGridSafe);
                this.Invoke(d, new object[] { deviceIndex, syslogData });
            }
            else
            {
                UpdateDataGridView(deviceIndex, syslogData);
                dataGridView[deviceIndex].Invalidate();
            }
        }

        /// <summary>
        /// Appends one row holding the severity, the local time the row is added (not the time
        /// inside the message), and the syslog text without its priority tag, then colours the row
        /// by severity.
        /// </summary>
        private void UpdateDataGridView(int deviceIndex, string syslogData)
        {
            DateTime now = DateTime.Now;
            string dt = now.ToString("yyyy-MM-dd HH:mm:ss");
            if (setManager.GetCommTypeSyslog(deviceIndex) == "SYSLOG_SONIC_FW")
            {
                int newIndex = dataGridView[deviceIndex].Rows.Add(ParseSeveritySonic(syslogData), dt, StripSyslog(syslogData));
                // ParseSeveritySonic returns only the eight severity names, each of which is a key
                // after ToUpper, so this indexer always finds a colour.
                string[] numbers = syslogSeverityColorPair[ParseSeveritySonic(syslogData).ToUpper()].Split(',');
                dataGridView[deviceIndex].Rows[newIndex].DefaultCellStyle.BackColor = Color.FromArgb(int.Parse(numbers[0]), int.Parse(numbers[1]), int.Parse(numbers[2]), int.Parse(numbers[3]));
                // Selected cells use the first row's background and black text, whichever row is
                // selected.
                dataGridView[deviceIndex].DefaultCellStyle.SelectionBackColor = dataGridView[deviceIndex].Rows[0].DefaultCellStyle.BackColor;
                dataGridView[deviceIndex].DefaultCellStyle.SelectionForeColor = Color.Black;
            }
            else if (setManager.GetCommTypeSyslog(deviceIndex) == "SYSLOG_SOPHOS_FW")
            {
                string severity = ParseSeveritySophos(syslogData);
                // Capitalises the first letter for display only; the colour lookup upper-cases the
                // original. So "warning" is shown as "Warning" and coloured by WARNING. A value
                // outside the eight keys, or an empty one, keeps the default background.
                string modifiedSeverity = severity.Length > 0 ? char.ToUpper(severity[0]) + severity.Substring(1) : severity;
                int newIndex = dataGridView[deviceIndex].Rows.Add(modifiedSeverity, dt, StripSyslog(syslogData));

                // Set the background color of the row
                if (syslogSeverityColorPair.TryGetValue(severity.ToUpper(), out string severityColor))
                {
                    string[] numbers = severityColor.Split(',');
                    dataGridView[deviceIndex].Rows[newIndex].DefaultCellStyle.BackColor = Color.FromArgb(
                        int.Parse(numbers[0]), int.Parse(numbers[1]), int.Parse(numbers[2]), int.Parse(numbers[3]));
                }
                dataGridView[deviceIndex].DefaultCellStyle.SelectionBackColor = dataGridView[deviceIndex].Rows[0].DefaultCellStyle.BackColor;
                dataGridView[deviceIndex].DefaultCellStyle.SelectionForeColor = Color.Black;
            }
            else if (setManager.GetCommTypeSyslog(deviceIndex) == "SYSLOG_FORTI_FW")
            {
                string severity = ParseSeverityForti(syslogData);
                // Follows the same display and colour rule as the Sophos branch. A missing level
                // gives an empty severity cell.
                string modifiedSeverity = severity.Length > 0 ? char.ToUpper(severity[0]) + severity.Substring(1) : severity;
                int newIndex = dataGridView[deviceIndex].Rows.Add(modifiedSeverity, dt, StripSyslog(syslogData));
                // Set the background color of the row
                if (syslogSeverityColorPair.TryGetValue(severity.ToUpper(), out string severityColor))
                {
                    string[] numbers = severityColor.Split(',');
                    dataGridView[deviceIndex].Rows[newIndex].DefaultCellStyle.BackColor = Color.FromArgb(
                        int.Parse(numbers[0]), int.Parse(numbers[1]), int.Parse(numbers[2]), int.Parse(numbers[3]));
                }
                dataGridView[deviceIndex].DefaultCellStyle.SelectionBackColor = dataGridView[deviceIndex].Rows[0].DefaultCellStyle.BackColor;
                dataGridView[deviceIndex].DefaultCellStyle.SelectionForeColor = Color.Black;
            }

        }
        /// <summary>
        /// Removes every "&lt;", three digits, "&gt;" group: "&lt;134&gt;date=..." becomes
        /// "date=...", while a two-digit tag such as "&lt;13&gt;" stays.
        /// </summary>
        private string StripSyslog(string syslog)
        {
            string pattern = @"<\d{3}>";
            return Regex.Replace(syslog, pattern, string.Empty);
        }

        private string ParseDateTimeSonic(string syslog)
        {
            string toSearch = "time=";
            int startId = syslog.IndexOf(toSearch);
            startId += toSearch.Length;
            int endId = syslog.IndexOf(' ', startId);
            string result = syslog.Substring(startId, endId - startId);
            return result;
        }
        private string ParseDateTimeFortiAndSophos(string syslog)
        {
            string toSearch = "date=";
            int startId = syslog.IndexOf(toSearch);
            startId += toSearch.Length;
            int endId = syslog.IndexOf(' ', startId);
            string resultDate = syslog.Substring(startId, endId - startId);

            string toSearchTime = "time=";
            int startIdTime = syslog.IndexOf(toSearchTime);
            startIdTime += toSearchTime.Length;
            int endIdTime = syslog.IndexOf(' ', startIdTime);
            string resultTime = syslog.Substring(startIdTime, endIdTime - startIdTime);

            return resultDate + " " + resultTime;
        }
        /// <summary>
        /// Reads the number after "pri=" up to the next space and maps 0–7 to the syslog severity
        /// names, so "pri=6 " gives "Information". A missing field, a missing following space, or
        /// any other value gives "Error".
        /// </summary>
        private string ParseSeveritySonic(string syslog)         // emer, error, warning, notice , debug, info, crit, alert
        {
            string toSearch = "pri=";
            int startId = syslog.IndexOf(toSearch);
            if (startId == -1)
            {
                return "Error";
            }
            startId += toSearch.Length;
            int endId = syslog.IndexOf(' ', startId);
            if (endId == -1)
            {
                return "Error";
            }
            switch (syslog.Substring(startId, endId - startId))
            {
                case "0":
                    return "Emergency";
                case "1":
                    return "Alert";
                case "2":
                    return "Critical";
                case "3":
                    return "Error";
                case "4":
                    return "Warning";
                case "5":
                    return "Notice";
                case "6":
                    return "Information";
                case "7":
                    return "Debug";
                default:
                    return "Error";
            }
        }
        /// <summary>
        /// Returns the text between level=" and the next quote, so level="warning" gives "warning".
        /// Returns empty when either mark is missing. Case is kept as sent.
        /// </summary>
        private string ParseSeverityForti(string syslog)      // emergency/alert/critical/ERROR/WARNING/notice/INFORMATION/DEBUG				
        {
            string toSearch = "level=\"";
            int startId = syslog.IndexOf(toSearch);
            if (startId == -1)
            {
                return string.Empty;
            }
            startId += toSearch.Length;
            int endId = syslog.IndexOf("\"", startId);
            if (endId == -1)
            {
                return string.Empty;
            }
            string result = syslog.Substring(startId, endId - startId);
            return result;
        }
        /// <summary>
        /// Returns the text after "priority=" up to the next space, or empty when the field or the
        /// space is missing.
        /// </summary>
        private string ParseSeveritySophos(string syslog)         // emerg/alert/crit/err/warning/notice/info/debug				
        {
            string toSearch = "priority=";
            int startId = syslog.IndexOf(toSearch);
            if (startId == -1)
            {
                return string.Empty;
            }
            startId += toSearch.Length;
            int endId = syslog.IndexOf(" ", startId);
            if (endId == -1)
            {
                return string.Empty;
            }
            return syslog.Substring(startId, endId - startId);
        }

        /// <summary>
        /// Returns the int between eventKeyWord and the next space, or the end of the text. Returns
        /// -1 when the keyword is absent or the value is not an int.
        /// </summary>
        private int ParseSonicEventId(string syslog, string eventKeyWord)
        {
            int startIndex = syslog.IndexOf(eventKeyWord);
            if (startIndex != -1)
            {
                startIndex += eventKeyWord.Length;
                string eventId = syslog.Substring(startIndex);
                int endIndex = eventId.IndexOf(' ');
                if (endIndex != -1)
                {
                    eventId = eventId.Substring(0, endIndex);
                }
                int eventResult;
                if (int.TryParse(eventId, out eventResult))
                {
                    return eventResult;
                }
                else
                {
                    return -1;
                }

            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Returns the raw text between the keyword and the next space, so "log_id=010101600001
        /// ..." gives "010101600001". A missing keyword, or a value that runs to the end of the
        /// text, gives "error".
        /// </summary>
        private string ParseSophosLogId(string syslog, string eventKeyWord)
        {
            int startIndex = syslog.IndexOf(eventKeyWord);
            if (startIndex != -1)
            {
                startIndex += eventKeyWord.Length;
                string eventId = syslog.Substring(startIndex);
                int endIndex = eventId.IndexOf(' ');
                if (endIndex != -1)
                {
                    return eventId.Substring(0, endIndex);
                }
                return "error";

            }
            else
            {
                return "error";
            }
        }
        /// <summary>
        /// Skips one extra character after the keyword and drops the last character before the
        /// space, which strips the quotes around a quoted value: logid="0100032001" followed by a
        /// space gives 0100032001. A missing keyword, no following space, or a space right after
        /// the skipped character gives "error".
        /// </summary>
        private string ParseFortiLogId(string syslog, string eventKeyWord)
        {
            int startIndex = syslog.IndexOf(eventKeyWord);
            if (startIndex != -1)
            {
                startIndex += eventKeyWord.Length + 1;
                string eventId = syslog.Substring(startIndex);
                int endIndex = eventId.IndexOf(' ');
                if (endIndex > 0)
                {
                    return eventId.Substring(0, endIndex - 1);
                }
                return "error";
            }
            else
            {
                return "error";
            }
        }

        /// <summary>
        /// Returns the last count characters, or the whole value when it is no longer than count.
        /// So ("0100032001", 6) gives "032001" and ("42", 6) gives "42".
        /// </summary>
        private static string TakeLastChars(string value, int count)
        {
            return value.Length > count ? value.Substring(value.Length - count) : value;
        }

        /// <summary>
        /// Returns the text between msg=" and the next quote, or empty when either is missing. The
        /// first quote after the opening one ends the message.
        /// </summary>
        private string ExtractEventMessage(string syslogMessage)
        {
            string startToken = "msg=\"";
            string endToken = "\"";

            int startIndex = syslogMessage.IndexOf(startToken);
            if (startIndex == -1)           // Start token not found
            {
                return string.Empty;
            }

            startIndex += startToken.Length;                      // Adjust start index to the beginning of the message

            int endIndex = syslogMessage.IndexOf(endToken, startIndex);
            if (endIndex == -1)                                   // End token not found
            {
                return string.Empty;
            }

            // Extract the message between the start and end tokens
            return syslogMessage.Substring(startIndex, endIndex - startIndex);
        }
        /// <summary>
        /// Uses the same extraction for usr="..." and returns "User &lt;name&gt;". When the field
        /// is absent it returns empty, so callers get no "User" prefix.
        /// </summary>
        private string ExtractEventUser(string syslogMessage)
        {
            string startToken = "usr=\"";
            string endToken = "\"";

            int startIndex = syslogMessage.IndexOf(startToken);
            if (startIndex == -1)           // Start token not found
            {
                return string.Empty;
            }

            startIndex += startToken.Length;                      // Adjust start index to the beginning of the user name

            int endIndex = syslogMessage.IndexOf(endToken, startIndex);
            if (endIndex == -1)                                   // End token not found
            {
                return string.Empty;
            }

            // Extract the user name between the start and end tokens
            string userName = syslogMessage.Substring(startIndex, endIndex - startIndex);
            return "User " + userName;
        }

        public void SetHeartbeatInterval()
        {
            heartbeatInterval = setManager.GetServerHeartbeatIntervalInHour();
        }

        /// <summary>
        /// Starts the heartbeat loop as a background thread from the constructor. It idles until
        /// someone logs in.
        /// </summary>
        private void StartClientHeartbeat()
        {
            clientHeartbeatThread = new Thread(SendClientHeartbeat);
            clientHeartbeatThread.IsBackground = true;
            clientHeartbeatThread.Start();
        }

        /// <summary>
        /// While someone is logged in, it posts a heartbeat. On success it checks for a newer app
        /// version, reloads the device views if the tenant settings version rose, refreshes the
        /// tokens, and takes the next interval from the server. On failure it checks whether the
        /// access token has expired. In both cases it then sleeps for heartbeatInterval. While
        /// nobody is logged in it polls every 10 seconds.
        /// </summary>
        private void SendClientHeartbeat()
        {
            while (true)
            {

                if (setManager.GetCurrentLoggedinEmail() != null)
                {
                    // Send POST heart beat request
                    var resp = setManager.AgentHeartbeatAPI();   //  HttpResponseMessage 
                    // A null response is treated like a failed heartbeat.
                    if (resp != null && resp.IsSuccessStatusCode)
                    {
                        log.Debug("Client Heartbeat response successful");

                        // Check if the application version is updated or not
                        string currentAgentAppVersion = setManager.GetAgentAppVersionInfo();
                        string latestAgentAppVersion = setManager.GetServerHeartbeatInfoAgentVersion();

                        float currentAgentAppFloat;
                        // A failed parse leaves the out value at 0. An unreadable current version
                        // therefore compares as older than any positive latest version and shows
                        // the notice, while an unreadable latest version never shows it.
                        if (!float.TryParse(currentAgentAppVersion, out currentAgentAppFloat))
                        {
                            log.Debug("ClientHeartbeat: Conversion error for " + currentAgentAppVersion);
                        }

                        float latestAgentAppFloat;
                        if (!float.TryParse(latestAgentAppVersion, out latestAgentAppFloat))
                        {
                            log.Debug("ClientHeartbeat(): Conversion error for " + latestAgentAppVersion);
                        }

                        // Versions compare as single floats, so "2.1" against "2.3" shows the
                        // notice.
                        if (currentAgentAppFloat < latestAgentAppFloat)
                        {
                            // The notice stays in the lower-right label until another notice
                            // replaces it.
                            UpdateLowerRightLabelSafe("A newer version (v" + latestAgentAppVersion + ") of this software is now available for download!", Color.Blue);
                        }


                        // Check if the downloaded tenant settings is obsolete or not
                        string currentTenantSettingsVersion = setManager.GetCurrentTenantSettingsVersion();
                        string latestTenantSettingsVersion = setManager.GetLatestTenantSettingsVersion();

                        log.Debug("Current Tenant Settings Version " + currentTenantSettingsVersion + " and Latest Tenant Settings Version " + latestTenantSettingsVersion);

                        int currentTenantVersionInt;
                        if (!int.TryParse(currentTenantSettingsVersion, out currentTenantVersionInt))
                        {
                            log.Debug("ClientHeartbeat(): Conversion error for " + currentTenantSettingsVersion);
                        }

                        int latestTenantVersionInt;
                        if (!int.TryParse(latestTenantSettingsVersion, out latestTenantVersionInt))
                        {
                            log.Debug("ClientHeartbeat(): Conversion error for " + latestTenantSettingsVersion);
                        }

                        // A version that fails to parse becomes 0, which this check excludes. A
                        // reload therefore needs two readable, non-zero versions with the current
                        // one lower, such as 7 and 8.
                        if ((currentTenantVersionInt != 0) && (latestTenantVersionInt != 0) && (currentTenantVersionInt < latestTenantVersionInt))
                        {
                            UpdateLowerRightLabelSafe("Tenant device settings are updated on the portal. App will be refreshed shortly!", Color.Blue);
                            // Keeps the notice on screen for five seconds before the views are
                            // replaced.
                            Thread.Sleep(5000);
                            // Get the latest tenant settings from the server
                            var tenantResp = setManager.GetServerTenantSettingsAPI(setManager.GetServerAuthorization().access_token);
                            // The reload runs only on a 200 OK; ApplyUpdatedTenantSettings then
                            // rebuilds the views from setManager.GetTenantSettings.
                            if (tenantResp.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                ApplyUpdatedTenantSettings();
                            }
                            else
                            {
                                log.Error("Failed to fetch new tenant settings.");
                            }
                        }

                        // Refresh JWT Tokens
                        serverAuthorization = setManager.GetServerAuthorization();

                        // A token refresh is attempted on every successful heartbeat, whatever
                        // happened with the reload. The result is only logged.
                        var res = setManager.ServerRefreshTokenAPI(serverAuthorization.refresh_token);
                        // Success, 503 and other failures differ only in what is logged; none of
                        // them changes the loop.
                        if (res.IsSuccessStatusCode)
                        {
                            log.Debug("Tokens are refreshed");
                        }
                        else if (res.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            log.Debug("Server is unavailable to refresh the tokens");
                        }
                        else if (res.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            log.Debug("Heartbeat Error Response: " + res);
                        }
                        // Converts hours to milliseconds: 2 hours gives 2*3600*1000 = 7,200,000
                        // ms. The product fits in an int up to 596 hours, and 0 gives a
                        // zero-length sleep.
                        heartbeatInterval = setManager.GetServerHeartbeatIntervalInHour() * 3600 * 1000;
                    }
                    else
                    {
                        // After a failed or missing response, heartbeatInterval keeps its previous
                        // value.
                        CheckAccessTokenExpiration();   // show warning message to the Agent UI "Session is expired. Close the application and re-login there."
                        log.Debug("Heartbeat Error Response: " + resp);
                    }
                    log.Debug("Heartbeat thread sleeping for " + heartbeatInterval);
                    Thread.Sleep(heartbeatInterval);
                }
                else
                {
                    // Polling every 10 seconds means the first heartbeat follows a login within
                    // that time.
                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Parses the access token without validating it, reads the "exp" claim as Unix seconds,
        /// and shows the expiry notice in red when that moment is now or already past. A token
        /// without a readable exp is only logged.
        /// </summary>
        private void CheckAccessTokenExpiration()
        {
            string jwtToken = setManager.GetServerAuthorization().access_token;
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            JwtSecurityToken jwtSecurityToken = tokenHandler.ReadToken(jwtToken) as JwtSecurityToken;

            Claim expClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "exp");
            if (expClaim != null && long.TryParse(expClaim.Value, out long expiration))
            {
                DateTimeOffset expirationDateTime = DateTimeOffset.FromUnixTimeSeconds(expiration);
                DateTime currentTimeUtc = DateTime.UtcNow;
                // DateTime.UtcNow is converted to a DateTimeOffset with zero offset for this
                // comparison.
                if (expirationDateTime <= currentTimeUtc)
                {
                    UpdateLowerRightLabelSafe("Session is expired. Close the application and re-login!", Color.Red);
                }
            }
            else
            {
                log.Debug("The exp field (claim) in the access_token is not valid");
            }

        }
        /// <summary>
        /// Runs on the heartbeat thread. ResetUpdatePanelsSafe marshals the rebuild to the UI
        /// thread, and Invoke returns only once the rebuild is done, so the notice below appears
        /// after the new views exist.
        /// </summary>
        private void ApplyUpdatedTenantSettings()
        {
            // cancel all threads operation
            cts.Cancel();

            // reset the UpdatePanel
            ResetUpdatePanelsSafe();

            UpdateLowerRightLabelSafe("Application tenant settings updated according to the changes made on the portal!", Color.Blue);

            log.Info("Tenant settings updated successfully.");

        }

        /// <summary>
        /// Marshals to the UI thread through displayPanel and calls itself again there, so
        /// ResetUpdatePanel runs on the thread that owns the controls.
        /// </summary>
        private void ResetUpdatePanelsSafe()
        {
            if (displayPanel.InvokeRequired)
            {
                safeCallDelegatesClearPanels d = new safeCallDelegatesClearPanels(ResetUpdatePanelsSafe);
                displayPanel.Invoke(d);
            }
            else
            {
                ResetUpdatePanel();
                displayPanel.Invalidate();
            }
        }
        private void ResetUpdatePanel()
        {
            if (displayPanel.InvokeRequired)
            {
                lowerLeftLabel.Invoke(new Action(() =>
                {
                    displayPanel.Controls.Clear();
                }));
            }
            else
            {
                // Old menu items and panels are removed and disposed using the previous
                // numberOfDevices and arrays. This has to happen before
                // InitializeViewMenusDynamicComponents below reallocates them.
                displayPanel.Controls.Clear();
                // Every slot has both a menu item and a panel, whatever the device type.
                for (int i = 0; i < numberOfDevices; i++)
                {
                    this.viewMenuItem.DropDownItems.Remove(menuItem[i]);
                    menuItem[i].Dispose();
                    panels[i].Dispose();
                }

                tenantSettings = setManager.GetTenantSettings();

                setManager.SetCurrentTenantSettingsVersion();

                // The old source was cancelled in ApplyUpdatedTenantSettings. The new ping threads
                // need an uncancelled token, so this must run before
                // InitializeViewMenusDynamicComponents.
                cts = new CancellationTokenSource();

                InitializeViewMenusDynamicComponents();
            }
        }
        /// <summary>
        /// Starts the internet check loop as a background thread.
        /// </summary>
        private void InitializePingGoogle()
        {
            pingGoogleThread = new Thread(PingGoogleIP);
            pingGoogleThread.IsBackground = true;
            pingGoogleThread.Start();
        }
        /// <summary>
        /// Pings ipAddressGoogle once a minute and writes Up or Down in the lower-left label. Send
        /// without a timeout uses the Ping class default of 5 seconds. Any exception, including the
        /// one raised for a null address when InternetCheckAddress is missing, shows Down and is
        /// logged.
        /// </summary>
        private void PingGoogleIP()
        {
            while (true)
            {
                try
                {
                    pingGoogleReply = pingGoogle.Send(ipAddressGoogle);
                    if (pingGoogleReply.Status == IPStatus.Success)
                    {
                        UpdateLowerLeftLabelSafe("Internet Connection: Up", Color.Green);
                    }
                    else
                    {
                        UpdateLowerLeftLabelSafe("Internet Connection: Down", Color.Red);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                    // Handle any exceptions that occurred during the ping process
                    UpdateLowerLeftLabelSafe("Internet Connection: Down", Color.Red);
                }
                // The sleep follows every check, whether it succeeded, failed or threw.
                Thread.Sleep(pingGoogleInterval);
            }

        }

        /// <summary>
        /// Called from a worker thread, it runs itself again on the label's UI thread through
        /// Invoke; there it sets the text and colour directly.
        /// </summary>
        private void UpdateLowerLeftLabelSafe(string message, Color fontColor)
        {
            if (lowerLeftLabel.InvokeRequired)
            {
                safeCallDelegatesPing d = new safeCallDelegatesPing(UpdateLowerLeftLabelSafe);
                lowerLeftLabel.Invoke(d, new object[] { message, fontColor });
            }
            else
            {
                UpdateLowerLeftLabel(message, fontColor);
                lowerLeftLabel.Invalidate();
            }
        }
        private void UpdateLowerLeftLabel(string message, Color fontColor)
        {
            if (lowerLeftLabel.InvokeRequired)
            {
                lowerLeftLabel.Invoke(new Action(() =>
                {
                    lowerLeftLabel.Text = message;
                }
                ));
                lowerLeftLabel.ForeColor = fontColor;
            }
            else
            {
                lowerLeftLabel.Text = message;
                lowerLeftLabel.ForeColor = fontColor;
            }
        }

        /// <summary>
        /// Used by the heartbeat thread for version, reload and expiry notices. Invoke waits until
        /// the label has been updated.
        /// </summary>
        private void UpdateLowerRightLabelSafe(string message, Color fontColor)
        {
            if (lowerRightLabel.InvokeRequired)
            {
                safeCallDelegatesLowerRightLabel d = new safeCallDelegatesLowerRightLabel(UpdateLowerRightLabelSafe);
                lowerRightLabel.Invoke(d, new object[] { message, fontColor });
            }
            else
            {
                UpdateLowerRightLabel(message, fontColor);
                lowerRightLabel.Invalidate();
            }
        }
        private void UpdateLowerRightLabel(string message, Color fontColor)
        {
            if (lowerRightLabel.InvokeRequired)
            {
                lowerRightLabel.Invoke(new Action(() =>
                {
                    lowerRightLabel.Text = message;
                }));
                lowerRightLabel.ForeColor = fontColor;
            }
            else
            {
                lowerRightLabel.Text = message;
                lowerRightLabel.ForeColor = fontColor;
            }
        }
        /// <summary>
        /// Attached to Load by the designer and left empty; all setup runs in the constructor.
        /// </summary>
        private void MainForm_Load(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Opens the login dialog modally and then disposes it, because a form shown with
        /// ShowDialog is not disposed when it closes. UserLogin receives this form as well as the
        /// settings manager.
        /// </summary>
        private void FileMenuLoginClicked()
        {
            UserLogin newForm = new UserLogin(this.setManager, this)
            {
                StartPosition = FormStartPosition.CenterParent,
                Text = "Account Login"
            };
            newForm.ShowDialog();
            newForm.Dispose();
        }
        /// <summary>
        /// Opens the device list only for a logged-in user with at least one registered device.
        /// Otherwise a warning says which condition failed.
        /// </summary>
        private void FileMenuRegDevicesClicked()
        {
            if (setManager.GetCurrentLoggedinEmail() == null)
            {
                MessageBox.Show("You need to login first, to use the services!", "Login required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                if (setManager.GetDeviceCountTenant() == 0)
                {
                    MessageBox.Show("There is no device registered for this tenant yet!", "No device", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    RegisteredDevices newForm = new RegisteredDevices(this.setManager)
                    {
                        StartPosition = FormStartPosition.CenterParent,
                        Text = "Registered Devices for Tenant"
                    };
                    newForm.ShowDialog();
                    newForm.Dispose();
                }
            }
        }
        /// <summary>
        /// Opens the settings dialog modally; no login is needed.
        /// </summary>
        private void FileMenuSettingsClicked()
        {
            AppSettingsForm newForm = new AppSettingsForm(setManager)
            {
                StartPosition = FormStartPosition.CenterParent,
                Text = "Application Settings"
            };
            newForm.ShowDialog();
            newForm.Dispose();
        }
        /// <summary>
        /// Clears the email first, which the listener, reader and heartbeat threads check before
        /// doing work. It then cancels the ping threads and clears the device views and the View
        /// Device menu. When nobody is logged in it only shows a notice.
        /// </summary>
        private void FileMenuLogoutClicked()
        {
            if (this.setManager.GetCurrentLoggedinEmail() == null)
            {
                this.setManager.SetCurrentLoggedinEmail(null);
                MessageBox.Show("Not logged in yet!", "No Login", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                this.setManager.SetCurrentLoggedinEmail(null);
                // Stops the ping threads and removes the device panels and items, so that the
                // next login builds them once.
                cts.Cancel();
                cts = new CancellationTokenSource();
                displayPanel.Controls.Clear();
                viewMenuItem.DropDownItems.Clear();
                menuItemLogin.Enabled = true;
                MessageBox.Show("Logged out successful!", "Logged out", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// The designer turns off the title-bar buttons (ControlBox false), so this item is the
        /// window's own way to close. The worker threads are background threads and do not keep the
        /// process alive.
        /// </summary>
        private void FileMenuExitClicked()
        {
            // Close the form
            this.Close();
        }
        /// <summary>
        /// Opens the about dialog modally and disposes it afterwards.
        /// </summary>
        private void HelpMenuInfoClicked()
        {
            HelpAbout newForm = new HelpAbout(this.setManager)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            newForm.ShowDialog();
            newForm.Dispose();
        }
        /// <summary>
        /// Public, so other forms can turn the Login item on or off.
        /// </summary>
        public void FileMenuLoginEnable(bool status)
        {
            if (status)
            {
                menuItemLogin.Enabled = true;
            }
            else
            {
                menuItemLogin.Enabled = false;
            }
        }
    }
}
