/*
 * Lets the user edit the server URI and the syslog port held by the shared SettingsManager. The
 * constructor fills both boxes from the manager's getters, and Save checks them, writes them
 * through SaveAppSettings and closes the dialog. The boxes show the manager's fields, not the
 * file, so ReadServerURI and ReadSyslogPort must have run before the form is built, or the dialog
 * opens with an empty URI box and a port of 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using System.Reflection;

namespace AgentApp
{
    /// <summary>
    /// Shows the server URI and the syslog port that the agent read at start, and saves new values
    /// to the program's config file for the next start.
    /// </summary>
    public class AppSettingsForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SettingsManager setManager;

        private System.ComponentModel.IContainer components = null;
        private Label lblServerURI;
        private TextBox txtServerURI;
        private Label lblSyslogPort;
        private TextBox txtSyslogPort;
        private Button saveButton;
        private Button cancelButton;

        /// <summary>
        /// InitializeComponent must run before the two assignments, since the text boxes only exist
        /// after it; in the other order the setters would throw NullReferenceException.
        /// </summary>
        public AppSettingsForm(SettingsManager manager)
        {
            setManager = manager;
            InitializeComponent();
            txtServerURI.Text = setManager.GetServerURI();
            txtSyslogPort.Text = setManager.GetSyslogPort().ToString();
        }

        /// <summary>
        /// An empty URI, or a port that is not a number from 1 to 65535, saves nothing.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            // Surrounding spaces are dropped before the check and before saving, so a URI of only
            // spaces counts as empty.
            string serverURI = txtServerURI.Text.Trim();
            if (serverURI.Length == 0)
            {
                MessageBox.Show("Enter the server URI.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // TryParse fails on text such as "abc" or a number too big for an int, while "0" and
            // "65536" parse but fall outside the range. Example: " 514 " trims to "514", parses to
            // 514 and passes.
            if (!int.TryParse(txtSyslogPort.Text.Trim(), out int syslogPort) || syslogPort < 1 || syslogPort > 65535)
            {
                MessageBox.Show("The syslog port must be a number from 1 to 65535.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reached only after both checks pass, so the two values are always written together.
            setManager.SaveAppSettings(serverURI, syslogPort);
            log.Info("Settings saved: " + serverURI + ", syslog port " + syslogPort);
            MessageBox.Show("Settings saved. They take effect at the next start.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// components is never assigned in this class and stays null, so only base.Dispose runs,
        /// and it disposes the child controls through the Controls collection.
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
        /// Tab order runs URI, port, Save, Cancel; AcceptButton and CancelButton map Enter to Save
        /// and Esc to Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblServerURI = new Label();
            this.txtServerURI = new TextBox();
            this.lblSyslogPort = new Label();
            this.txtSyslogPort = new TextBox();
            this.saveButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // lblServerURI
            // 
            this.lblServerURI.AutoSize = true;
            this.lblServerURI.Font = new Font("Arial", 9F);
            this.lblServerURI.Location = new Point(20, 24);
            this.lblServerURI.Name = "lblServerURI";
            this.lblServerURI.Text = "Server URI:";
            // 
            // txtServerURI
            // 
            this.txtServerURI.Font = new Font("Arial", 9F);
            this.txtServerURI.Location = new Point(120, 20);
            this.txtServerURI.Name = "txtServerURI";
            this.txtServerURI.Size = new Size(260, 23);
            this.txtServerURI.TabIndex = 1;
            // 
            // lblSyslogPort
            // 
            this.lblSyslogPort.AutoSize = true;
            this.lblSyslogPort.Font = new Font("Arial", 9F);
            this.lblSyslogPort.Location = new Point(20, 64);
            this.lblSyslogPort.Name = "lblSyslogPort";
            this.lblSyslogPort.Text = "Syslog Port:";
            // 
            // txtSyslogPort
            // 
            this.txtSyslogPort.Font = new Font("Arial", 9F);
            this.txtSyslogPort.Location = new Point(120, 60);
            this.txtSyslogPort.Name = "txtSyslogPort";
            this.txtSyslogPort.Size = new Size(80, 23);
            this.txtSyslogPort.TabIndex = 2;
            // 
            // saveButton
            // 
            this.saveButton.Font = new Font("Arial", 9F);
            this.saveButton.Location = new Point(120, 104);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new Size(88, 28);
            this.saveButton.TabIndex = 3;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new EventHandler(this.saveButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Font = new Font("Arial", 9F);
            this.cancelButton.Location = new Point(292, 104);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(88, 28);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // AppSettingsForm
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(400, 150);
            this.Controls.Add(this.lblServerURI);
            this.Controls.Add(this.txtServerURI);
            this.Controls.Add(this.lblSyslogPort);
            this.Controls.Add(this.txtSyslogPort);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AppSettingsForm";
            this.Text = "Application Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
