/*
 * Shows a fixed-size dialog whose two labels are filled once, in the constructor, from the
 * SettingsManager's version and system-info getters; the Close button, Enter and Esc all shut it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AgentApp
{
    /// <summary>
    /// The program's name and version, and the system info that the main form read at start.
    /// </summary>
    public class HelpAbout : Form
    {
        private SettingsManager setManager;

        private System.ComponentModel.IContainer components = null;
        private Label lblAppName;
        private Label lblSystemInfo;
        private Button closeButton;

        public HelpAbout(SettingsManager manager)
        {
            setManager = manager;
            InitializeComponent();
            // The getters only return stored fields, so the text shows whatever
            // ReadAgentAppVersionInfo and SetOperatingSystemInfo stored before the dialog opened.
            // Where they have not run, the null values concatenate as empty, and the lines end
            // after their captions.
            lblAppName.Text = "Agent Application" + Environment.NewLine + "Version " + setManager.GetAgentAppVersionInfo();
            lblSystemInfo.Text = "Operating system: " + setManager.GetOperatingSystem() + Environment.NewLine
                + "OS version: " + setManager.GetOSVersion() + Environment.NewLine
                + "Memory: " + setManager.GetMemory();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The labels get no Text here; the constructor sets it after this method returns.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblAppName = new Label();
            this.lblSystemInfo = new Label();
            this.closeButton = new Button();
            this.SuspendLayout();
            // 
            // lblAppName
            // 
            this.lblAppName.AutoSize = true;
            this.lblAppName.Font = new Font("Arial", 9F, FontStyle.Bold);
            this.lblAppName.Location = new Point(20, 20);
            this.lblAppName.Name = "lblAppName";
            // 
            // lblSystemInfo
            // 
            this.lblSystemInfo.AutoSize = true;
            this.lblSystemInfo.Font = new Font("Arial", 9F);
            this.lblSystemInfo.Location = new Point(20, 70);
            this.lblSystemInfo.Name = "lblSystemInfo";
            // 
            // closeButton
            // 
            this.closeButton.Font = new Font("Arial", 9F);
            this.closeButton.Location = new Point(176, 150);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(88, 28);
            this.closeButton.TabIndex = 1;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // HelpAbout
            // 
            this.AcceptButton = this.closeButton;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new Size(440, 196);
            this.Controls.Add(this.lblAppName);
            this.Controls.Add(this.lblSystemInfo);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HelpAbout";
            this.Text = "Info";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
