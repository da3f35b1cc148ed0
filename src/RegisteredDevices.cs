/*
 * Shows a fixed-size, read-only dialog that lists each device in the tenant settings of the shared
 * SettingsManager on its own tab. The constructor first builds the empty tab control and the Close
 * button, then CreateContent reads the settings and adds one tab per device with rows for name, IP
 * address, communication type and enabled state. Devices whose communication type is ICMP_PING
 * also get their ping probe settings. All other devices get a header row and one row for each
 * syslog event. Nothing on the form can be edited, and the only action it offers is closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using System.Reflection;

namespace AgentApp
{
    public class RegisteredDevices : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The manager passed in by the caller. It is used only while the tabs are built, to read
        /// the tenant settings and the device and event counts.
        /// </summary>
        private SettingsManager setManager;
        /// <summary>
        /// Holds the settings read by CreateContent, which keeps this field until the form is
        /// disposed.
        /// </summary>
        TenantSettings tenantSettings;

        private System.ComponentModel.IContainer components = null;
        private TabControl tabDevices;
        private Button cancelButton;

        /// <summary>
        /// InitializeComponent must run before CreateContent, because CreateContent adds its pages
        /// to tabDevices, and that control does not exist until InitializeComponent creates it.
        /// </summary>
        public RegisteredDevices(SettingsManager manager)
        {
            setManager = manager;
            
            InitializeComponent();           
            
            CreateContent();
        }

        /// <summary>
        /// Lays out each tab on a fixed grid: captions at x=20 and values at x=130, in rows 20
        /// pixels apart starting at y=20. For example, the IP address row sits at y=40. The
        /// per-control arrays are indexed by device position j, so the count from
        /// GetDeviceCountTenant must be at least the number of entries in tenantSettings.devices.
        /// </summary>
        private void CreateContent()
        {
            tenantSettings = setManager.GetTenantSettings();
            int deviceCount = setManager.GetDeviceCountTenant();
            Label[] lblDeviceName = new Label[deviceCount];
            Label[] DeviceName = new Label[deviceCount];
            Label[] lblIpAddress = new Label[deviceCount];
            Label[] IpAddress = new Label[deviceCount];
            Label[] lblCommType = new Label[deviceCount];
            Label[] CommType = new Label[deviceCount];
            Label[] lblEnabled = new Label[deviceCount];
            Label[] enabled = new Label[deviceCount];
            // One font instance is shared by every label on every tab.
            Font commonFont = new Font("Arial", 9);
            int j = 0;
            // When the settings have no device list, no tabs are added and the dialog shows only
            // the Close button.
            if (tenantSettings.devices != null)
            {
                foreach (Device device in tenantSettings.devices)
                {
                    // Tab titles are numbered from one: the first device is "Device-1" and the
                    // third is "Device-3".
                    TabPage tabPage = new TabPage("Device-" + (j + 1));
                    // Lets the page scroll when a long event list runs past the visible area of
                    // the tab control.
                    tabPage.AutoScroll = true;
                    tabDevices.TabPages.Add(tabPage);
                    // Index j addresses the page that was just added. j rises once per device and
                    // InitializeComponent adds no pages, so tab index and device index stay equal.
                    tabDevices.TabPages[j].BackColor = System.Drawing.SystemColors.Control;
                    lblDeviceName[j] = new Label();
                    lblDeviceName[j].Text = "Device Name:";
                    lblDeviceName[j].TextAlign = ContentAlignment.MiddleLeft;
                    lblDeviceName[j].AutoSize = true;
                    lblDeviceName[j].Font = commonFont;
                    lblDeviceName[j].Location = new Point(20, 20);
                    tabPage.Controls.Add(lblDeviceName[j]);

                    lblIpAddress[j] = new Label();
                    lblIpAddress[j].Text = "IP Address:";
                    lblIpAddress[j].TextAlign = ContentAlignment.MiddleLeft;
                    lblIpAddress[j].AutoSize = true;
                    lblIpAddress[j].Font = commonFont;
                    lblIpAddress[j].Location = new Point(20, 40);
                    tabPage.Controls.Add(lblIpAddress[j]);

                    lblCommType[j] = new Label();
                    lblCommType[j].Text = "Comm Type:";
                    lblCommType[j].TextAlign = ContentAlignment.MiddleLeft;
                    lblCommType[j].AutoSize = true;
                    lblCommType[j].Font = commonFont;
                    lblCommType[j].Location = new Point(20, 60);
                    tabPage.Controls.Add(lblCommType[j]);

                    lblEnabled[j] = new Label();
                    lblEnabled[j].Text = "Enabled:";
                    lblEnabled[j].TextAlign = ContentAlignment.MiddleLeft;
                    lblEnabled[j].AutoSize = true;
                    lblEnabled[j].Font = commonFont;
                    lblEnabled[j].Location = new Point(20, 80);
                    tabPage.Controls.Add(lblEnabled[j]);

                    DeviceName[j] = new Label();
                    DeviceName[j].Text = device.friendlyName;
                    DeviceName[j].TextAlign = ContentAlignment.MiddleLeft;
                    DeviceName[j].AutoSize = true;
                    DeviceName[j].Font = commonFont;
                    DeviceName[j].Location = new Point(130, 20);
                    tabPage.Controls.Add(DeviceName[j]);

                    IpAddress[j] = new Label();
                    IpAddress[j].Text = device.ipAddress;
                    IpAddress[j].TextAlign = ContentAlignment.MiddleLeft;
                    IpAddress[j].AutoSize = true;
                    IpAddress[j].Font = commonFont;
                    IpAddress[j].Location = new Point(130, 40);
                    tabPage.Controls.Add(IpAddress[j]);

                    CommType[j] = new Label();
                    CommType[j].Text = device.communicationTypeText;
                    CommType[j].TextAlign = ContentAlignment.MiddleLeft;
                    CommType[j].AutoSize = true;
                    CommType[j].Font = commonFont;
                    CommType[j].Location = new Point(130, 60);
                    tabPage.Controls.Add(CommType[j]);

                    enabled[j] = new Label();
                    // Any value other than true, and not only false, shows "No" in red.
                    enabled[j].Text = device.enabled == true ? "Yes" : "No";
                    enabled[j].ForeColor = device.enabled == true ? Color.Green : Color.Red;
                    enabled[j].TextAlign = ContentAlignment.MiddleLeft;
                    enabled[j].AutoSize = true;
                    enabled[j].Font = commonFont;
                    enabled[j].Location = new Point(130, 80);
                    tabPage.Controls.Add(enabled[j]);
                    // The type is matched exactly against the string ICMP_PING. Any other value,
                    // including a different letter case, takes the syslog branch below.
                    if (device.communicationType == "ICMP_PING")
                    {
                        // Ping devices are expected to carry a pingEventSetting, because its
                        // fields are read below without a null check.
                        PingEventSetting pingEventSetting = device.pingEventSetting;
                        Label[] lblPingInfo = new Label[3];
                        Label[] PingInfo = new Label[3];
                        lblPingInfo[0] = new Label();
                        // The ping rows continue below the enabled row after a 40-pixel gap,
                        // starting at y=120. Their values sit at x=200 instead of x=130 to clear
                        // the longer captions.
                        lblPingInfo[0].Text = "Probe Interval (In Sec):";
                        lblPingInfo[0].TextAlign = ContentAlignment.MiddleLeft;
                        lblPingInfo[0].AutoSize = true;
                        lblPingInfo[0].Font = commonFont;
                        lblPingInfo[0].Location = new Point(20, 120);
                        tabPage.Controls.Add(lblPingInfo[0]);

                        lblPingInfo[1] = new Label();
                        lblPingInfo[1].Text = "Missed Interval Count:";
                        lblPingInfo[1].TextAlign = ContentAlignment.MiddleLeft;
                        lblPingInfo[1].AutoSize = true;
                        lblPingInfo[1].Font = commonFont;
                        lblPingInfo[1].Location = new Point(20, 140);
                        tabPage.Controls.Add(lblPingInfo[1]);

                        lblPingInfo[2] = new Label();
                        lblPingInfo[2].Text = "Successful Interval Count:";
                        lblPingInfo[2].TextAlign = ContentAlignment.MiddleLeft;
                        lblPingInfo[2].AutoSize = true;
                        lblPingInfo[2].Font = commonFont;
                        lblPingInfo[2].Location = new Point(20, 160);
                        tabPage.Controls.Add(lblPingInfo[2]);

                        PingInfo[0] = new Label();
                        PingInfo[0].Text = pingEventSetting.probeIntervalInSec.ToString();
                        PingInfo[0].TextAlign = ContentAlignment.MiddleLeft;
                        PingInfo[0].AutoSize = true;
                        PingInfo[0].Font = commonFont;
                        PingInfo[0].Location = new Point(200, 120);
                        tabPage.Controls.Add(PingInfo[0]);

                        PingInfo[1] = new Label();
                        PingInfo[1].Text = pingEventSetting.missedIntervalCount.ToString();
                        PingInfo[1].TextAlign = ContentAlignment.MiddleLeft;
                        PingInfo[1].AutoSize = true;
                        PingInfo[1].Font = commonFont;
                        PingInfo[1].Location = new Point(200, 140);
                        tabPage.Controls.Add(PingInfo[1]);

                        PingInfo[2] = new Label();
                        PingInfo[2].Text = pingEventSetting.successfulIntervalCount.ToString();
                        PingInfo[2].TextAlign = ContentAlignment.MiddleLeft;
                        PingInfo[2].AutoSize = true;
                        PingInfo[2].Font = commonFont;
                        PingInfo[2].Location = new Point(200, 160);
                        tabPage.Controls.Add(PingInfo[2]);
                    }
                    else
                    {

                        int i = 0;
                        // The event count is requested by device position j, so it depends on the
                        // manager listing devices in the same order as tenantSettings.devices.
                        int evntCount = setManager.GetDeviceEventSettingsCount(j);
                        // Each array gets one extra slot. Index evntCount holds the column header,
                        // and indexes 0 to evntCount-1 hold the events. Because of this, the
                        // device's event list must not have more entries than evntCount.
                        Label[] lblEventId = new Label[evntCount+1];
                        Label[] lblEventText = new Label[evntCount + 1];
                        Label[] lblEventEnabled = new Label[evntCount + 1];

                        // The header row sits at y=120 with columns at x=20, 100 and 400. The
                        // event rows below use the same x positions so the columns line up.
                        lblEventId[evntCount] = new Label();
                        lblEventId[evntCount].Text = "Message Id";
                        lblEventId[evntCount].TextAlign = ContentAlignment.MiddleCenter;
                        lblEventId[evntCount].AutoSize = true;
                        lblEventId[evntCount].Font = commonFont;
                        lblEventId[evntCount].Location = new Point(20, 120);
                        tabPage.Controls.Add(lblEventId[evntCount]);

                        lblEventText[evntCount] = new Label();
                        lblEventText[evntCount].Text = "Event/Message";
                        lblEventText[evntCount].TextAlign = ContentAlignment.MiddleCenter;
                        lblEventText[evntCount].AutoSize = true;
                        lblEventText[evntCount].Font = commonFont;
                        lblEventText[evntCount].Location = new Point(100, 120);
                        tabPage.Controls.Add(lblEventText[evntCount]);

                        lblEventEnabled[evntCount] = new Label();
                        lblEventEnabled[evntCount].Text = "Enabled";
                        lblEventEnabled[evntCount].TextAlign = ContentAlignment.MiddleCenter;
                        lblEventEnabled[evntCount].AutoSize = true;
                        lblEventEnabled[evntCount].Font = commonFont;
                        lblEventEnabled[evntCount].Location = new Point(400, 120);
                        tabPage.Controls.Add(lblEventEnabled[evntCount]);

                        foreach (Event _event in device.syslogEventSetting.events)
                        {
                            lblEventId[i] = new Label();
                            lblEventId[i].Text = _event.eventId;
                            lblEventId[i].TextAlign = ContentAlignment.MiddleLeft;
                            lblEventId[i].AutoSize = true;
                            lblEventId[i].Font = commonFont;
                            // Event rows start one row below the header. For example, the third
                            // event (i=2) lands at y=140+2*20=180.
                            lblEventId[i].Location = new Point(20, 140 + i * 20);
                            tabPage.Controls.Add(lblEventId[i]);

                            lblEventText[i] = new Label();
                            lblEventText[i].Text = _event.eventText;
                            lblEventText[i].TextAlign = ContentAlignment.MiddleLeft;
                            lblEventText[i].AutoSize = true;
                            lblEventText[i].Font = commonFont;
                            lblEventText[i].Location = new Point(100, 140 + i * 20);
                            tabPage.Controls.Add(lblEventText[i]);

                            lblEventEnabled[i] = new Label();
                            lblEventEnabled[i].Text = _event.enabled == true ? "Yes" : "No";
                            lblEventEnabled[i].ForeColor = _event.enabled == true ? Color.Green : Color.Red;
                            lblEventEnabled[i].TextAlign = ContentAlignment.MiddleLeft;
                            lblEventEnabled[i].AutoSize = true;
                            lblEventEnabled[i].Font = commonFont;
                            lblEventEnabled[i].Location = new Point(400, 140 + i * 20);
                            tabPage.Controls.Add(lblEventEnabled[i]);

                            i++;
                        }
                    }
                    // j advances for every device, ping or syslog, so the next tab and the next
                    // array slots stay in step.
                    j++;
                }
            }            
        }

        private void RegisteredDevices_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// The same button is both AcceptButton and CancelButton, so the dialog closes on a click,
        /// on Enter or on Escape.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Disposes the designer container when it has been created. The base Form then disposes
        /// the child controls, including the tab pages and labels added by CreateContent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed parts of the form inside SuspendLayout and ResumeLayout, so layout is
        /// not recomputed after each property is set. The client area is 640 pixels wide, and the
        /// 88-pixel button placed at x=276 is centred on x=320. With AutoScaleMode set to Font, the
        /// form is rescaled when the system font differs from the 7 by 15 design dimensions.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabDevices = new TabControl();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // tabDevices
            // 
            this.tabDevices.Location = new Point(10, 11);
            this.tabDevices.Name = "tabDevices";
            this.tabDevices.SelectedIndex = 0;
            this.tabDevices.Size = new Size(620, 402);
            this.tabDevices.TabIndex = 1;
            // 
            // cancelButton
            // 
            this.cancelButton.Font = new Font("Arial", 9F);
            this.cancelButton.Location = new Point(276, 429);
            this.cancelButton.Margin = new Padding(4);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(88, 28);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // RegisteredDevices
            // 
            this.AcceptButton = this.cancelButton;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(640, 474);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.tabDevices);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "RegisteredDevices";
            this.Text = "Registered Devices";
            this.Load += new EventHandler(this.RegisteredDevices_Load);
            this.ResumeLayout(false);
        }
    }
}
