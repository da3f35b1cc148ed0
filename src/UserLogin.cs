/*
 * Runs the login sequence on the UI thread: check the fields, post the credentials, record the
 * email, download the tenant settings with the new access token and record their version. It then
 * tells the main form to rebuild its views and disable its Login item before closing. The order
 * matters, because the download needs the token that ServerLoginAPI stored, and
 * SetCurrentTenantSettingsVersion copies the version from the settings just stored. Each network
 * call freezes the dialog until it answers or fails.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using log4net;
using System.Reflection;

namespace AgentApp
{
    /// <summary>
    /// Logs in to the portal, downloads the tenant settings and has the main form build one panel
    /// and one View Device item per device.
    /// </summary>
    public class UserLogin : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SettingsManager setManager;
        private MainForm mainForm;

        private System.ComponentModel.IContainer components = null;
        private Label lblEmail;
        private TextBox txtEmail;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button loginButton;
        private Button cancelButton;

        /// <summary>
        /// The main form is kept so that a successful login can call back into it.
        /// </summary>
        public UserLogin(SettingsManager manager, MainForm form)
        {
            setManager = manager;
            mainForm = form;
            InitializeComponent();
        }

        /// <summary>
        /// An empty field sends nothing. Any failure leaves the user logged out and the dialog
        /// open.
        /// </summary>
        private void loginButton_Click(object sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces are sent as typed.
            string password = txtPassword.Text;
            if (email.Length == 0 || password.Length == 0)
            {
                MessageBox.Show("Enter your email and password.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            HttpResponseMessage resp = setManager.ServerLoginAPI(email, password);
            // SendToServer also returns 503 when the request itself failed, so both cases get the
            // unreachable message.
            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                MessageBox.Show("The server cannot be reached. Check the server URI in Settings.", "Login failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Any other code that is not 200, such as 401 or 500, is shown as wrong credentials.
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                log.Info("Login refused for " + email + ": " + resp.StatusCode);
                MessageBox.Show("The email or the password is not correct.", "Login failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The email is set before the download and cleared if the download fails, so a failed
            // step leaves no email recorded. The tokens stored by the login stay in place either
            // way.
            setManager.SetCurrentLoggedinEmail(email);
            HttpResponseMessage tenantResp = setManager.GetServerTenantSettingsAPI(setManager.GetServerAuthorization().access_token);
            if (tenantResp.StatusCode != HttpStatusCode.OK)
            {
                setManager.SetCurrentLoggedinEmail(null);
                MessageBox.Show("The tenant settings could not be downloaded.", "Login failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            setManager.SetCurrentTenantSettingsVersion();
            log.Info("Logged in as " + email);
            // These two calls run only after a successful download, so a failed login leaves the
            // main form's menus as they were.
            mainForm.InitializeViewMenusDynamicComponents();
            mainForm.FileMenuLoginEnable(false);
            this.Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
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
        /// Enter logs in and Esc cancels.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblEmail = new Label();
            this.txtEmail = new TextBox();
            this.lblPassword = new Label();
            this.txtPassword = new TextBox();
            this.loginButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // lblEmail
            // 
            this.lblEmail.AutoSize = true;
            this.lblEmail.Font = new Font("Arial", 9F);
            this.lblEmail.Location = new Point(20, 24);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Text = "Email:";
            // 
            // txtEmail
            // 
            this.txtEmail.Font = new Font("Arial", 9F);
            this.txtEmail.Location = new Point(110, 20);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Size = new Size(220, 23);
            this.txtEmail.TabIndex = 1;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Font = new Font("Arial", 9F);
            this.lblPassword.Location = new Point(20, 64);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Font = new Font("Arial", 9F);
            this.txtPassword.Location = new Point(110, 60);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(220, 23);
            this.txtPassword.TabIndex = 2;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // loginButton
            // 
            this.loginButton.Font = new Font("Arial", 9F);
            this.loginButton.Location = new Point(110, 104);
            this.loginButton.Name = "loginButton";
            this.loginButton.Size = new Size(88, 28);
            this.loginButton.TabIndex = 3;
            this.loginButton.Text = "Login";
            this.loginButton.UseVisualStyleBackColor = true;
            this.loginButton.Click += new EventHandler(this.loginButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Font = new Font("Arial", 9F);
            this.cancelButton.Location = new Point(242, 104);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(88, 28);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // UserLogin
            // 
            this.AcceptButton = this.loginButton;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(360, 150);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.txtEmail);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.loginButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserLogin";
            this.Text = "Account Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
