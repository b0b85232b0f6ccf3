using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security;
using System.Windows.Forms;

using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Helpers;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Models;
using Belnevex.MiriZo.Sentinel.ServiceSettings;
using EmbeddedResources;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator
{
    /// <summary>
    /// Main form of service configurator
    /// </summary>
    public partial class MainForm : Form
    {
        private readonly ConfigHelper _helper;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm" /> class
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // Handlers are attached here, before StartPeriodicRefresh runs in OnFormLoad, so the
            // first updates are not lost.
            _helper = new ConfigHelper(new WindowsEventLogger("BelnevexService", null, null));
            _helper.OnServiceStatusChanged += OnServiceStatusChanged;
            _helper.OnSentinelConnectionStatusChanged += OnSentinelConnectionStatusChanged;
            _helper.OnLogListChanged += OnSentinelLogListChanged;

            ApplicationSettings.Reload();
        }

        /// <summary>
        /// Updates service state if an event was received from the service helper
        /// </summary>
        /// <param name="status">last known status</param>
        void OnServiceStatusChanged(string status)
        {
            ServiceStatusMessageLabel.Text = string.Format("Service status: {0}", status);

            // Only the exact texts "Running" and "Stopped" get their own colours. Any other
            // status, including transitional ones, shows orange.
            switch (status)
            {
                case "Running":
                    ServiceStatusMessageLabel.ForeColor = Color.SeaGreen;
                    break;

                case "Stopped":
                    ServiceStatusMessageLabel.ForeColor = Color.Firebrick;
                    break;

                default:
                    ServiceStatusMessageLabel.ForeColor = Color.Orange;
                    break;
            }
        }

        /// <summary>
        /// Updates service state if an event was received from the service helper
        /// </summary>
        /// <param name="status">last known status</param>
        void OnSentinelConnectionStatusChanged(string status)
        {
            ConnectionStatusMessageLabel.Text = string.Format("Connection status: {0}", status);

            // Only "Connected" and the exact connecting text are matched. Every other message,
            // such as an error, shows red.
            switch (status)
            {
                case "Connected":
                    ConnectionStatusMessageLabel.ForeColor = Color.SeaGreen;
                    break;

                case "Trying to connect to the portal...":
                    ConnectionStatusMessageLabel.ForeColor = Color.Orange;
                    break;

                default:
                    ConnectionStatusMessageLabel.ForeColor = Color.Firebrick;
                    break;
            }
        }

        /// <summary>
        /// Updates log if an event was received from the service helper
        /// </summary>
        /// <param name="events">last known log</param>
        void OnSentinelLogListChanged(List<EventEntry> events)
        {
            // A null list leaves the current rows in place, while an empty list clears them.
            if (events == null)
            {
                return;
            }

            // The view is rebuilt from scratch in the order received. The column header promises
            // newest first, so the list is expected to arrive in that order.
            EventListView.Items.Clear();
            foreach (var eventEntry in events)
            {
                var item = new ListViewItem(eventEntry.Time);
                item.SubItems.Add(eventEntry.Event);
                EventListView.Items.Add(item);
            }
        }

        /// <summary>
        /// Starts service listener helper if the form has been loaded
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            // Polling is started on Load and stopped on FormClosed, so it runs only while the form
            // is open.
            _helper.StartPeriodicRefresh();
        }

        /// <summary>
        /// Stops service listener helper
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            _helper.StopPeriodicRefresh();
        }

        /// <summary>
        /// Shows the Portal credentials panel if its requested
        /// </summary>
        private void OnShowCredentialsButton_Click(object sender, EventArgs e)
        {
            // Reload drops in-memory values so the panel shows what is stored now, including
            // changes made since the last load.
            ApplicationSettings.Reload();

            PortalUsernameTextbox.Text = ApplicationSettings.PortalUsername;
            // The stored portal password is never shown back. Whatever the box holds when OK is
            // pressed replaces it, so it has to be typed again on every visit.
            PortalPasswordTextbox.Text = null;

            ShowCredentialsPanel();
        }

        /// <summary>
        /// Opens the vendor website if the url is clicked
        /// </summary>
        private void OnBelnevexUrl_Click(object sender, MouseEventArgs e)
        {
            Process.Start("http://www.vendor.example");
        }

        /// <summary>
        /// Closes the configurator form
        /// </summary>
        private void OnExitButton_Click(object sender, EventArgs e)
        {
            // Application.Exit closes open forms and raises FormClosed, which stops the periodic
            // refresh.
            Application.Exit();
        }

        /// <summary>
        /// Stops the service if its requested
        /// </summary>
        private void OnStopServiceButton_Click(object sender, EventArgs e)
        {
            _helper.StopBelnevexService();
        }

        /// <summary>
        /// Starts the service if its requested
        /// </summary>
        private void OnStartServiceButton_Click(object sender, EventArgs e)
        {
            _helper.StartBelnevexService();
        }

        /// <summary>
        /// Shows the settings panel if its requested
        /// </summary>
        private void OnShowSettingsButton_Click(object sender, EventArgs e)
        {
            // Reload first so the panel reflects stored settings rather than earlier unsaved
            // state.
            ApplicationSettings.Reload();

            // Setting Checked raises OnUseProxyCheckbox_Changed, which sets its own Enabled
            // states. The explicit Enabled lines below must stay after each Checked assignment so
            // they win.
            UseWebProxyCheckbox.Checked = ApplicationSettings.UseWebProxy;
            if (ApplicationSettings.UseWebProxy)
            {
                ProxyUrlTextbox.Text = ApplicationSettings.ProxyUrl;
                ProxyUrlTextbox.Enabled = true;

                // This raises OnProxyAuthenticationCheckbox_Changed. The Enabled lines that follow
                // override it in the same way.
                ProxyAuthenticationCheckbox.Checked = ApplicationSettings.ProxyAuthenticationRequired;
                ProxyAuthenticationCheckbox.Enabled = true;

                if (ApplicationSettings.ProxyAuthenticationRequired)
                {
                    ProxyUsernameTextbox.Text = ApplicationSettings.ProxyUsername;
                    ProxyUsernameTextbox.Enabled = true;

                    // The textbox needs plain text, so the stored secure string is converted back
                    // for display.
                    ProxyPasswordTextbox.Text = PasswordProtector.ConvertToUnsecureString(ApplicationSettings.ProxyPassword);
                    ProxyPasswordTextbox.Enabled = true;
                }
                else
                {
                    ProxyUsernameTextbox.Text = null;
                    ProxyUsernameTextbox.Enabled = false;

                    ProxyPasswordTextbox.Text = null;
                    ProxyPasswordTextbox.Enabled = false;
                }
            }
            else
            {
                ProxyUrlTextbox.Text = null;
                ProxyUrlTextbox.Enabled = false;

                ProxyAuthenticationCheckbox.Checked = false;
                ProxyAuthenticationCheckbox.Enabled = false;

                ProxyUsernameTextbox.Text = null;
                ProxyUsernameTextbox.Enabled = false;

                ProxyPasswordTextbox.Text = null;
                ProxyPasswordTextbox.Enabled = false;
            }

            ShowSettingsPanel();
        }

        /// <summary>
        /// Enables or disables logging of the service activity
        /// </summary>
        private void OnAutoRefreshEventsCheckbox_Changed(object sender, EventArgs e)
        {
            // The designer creates this box already checked, and this handler runs only on a
            // change. The helper is therefore expected to start with log refresh on.
            _helper.ChangeLogRefreshStatus(AutoRefreshEventsCheckbox.Checked);
        }

        /// <summary>
        /// Saves the user credentials
        /// </summary>
        private void OnSaveCredentialsButton_Click(object sender, EventArgs e)
        {
            ApplicationSettings.PortalUsername = PortalUsernameTextbox.Text;
            ApplicationSettings.PortalPassword = PasswordProtector.ConvertToSecureString(PortalPasswordTextbox.Text);

            ApplicationSettings.Save();

            // Save runs before the stop and start, so anything the service reads from settings on
            // start sees the new login.
            _helper.StopBelnevexService();
            _helper.StartBelnevexService();

            ShowStatusPanel();
        }

        /// <summary>
        /// Cancels filling the crendentials
        /// </summary>
        private void OnCancelCredentialsButton_Click(object sender, MouseEventArgs e)
        {
            ShowStatusPanel();
        }

        /// <summary>
        /// Opens the Sentinel setup guide document from the vendor help
        /// </summary>
        private void OnSentinelSetupUrl_Click(object sender, EventArgs e)
        {
            Process.Start("http://www.vendor.example/Help/Sentinel-Setup-Guide");
        }

        /// <summary>
        /// Saves the service settings
        /// </summary>
        private void OnSaveSettingsButton_Click(object sender, MouseEventArgs e)
        {
            // Keeps the stored settings consistent. With the proxy off, the url and credentials
            // are cleared. With authentication off, the username and password are cleared. Unlike
            // saving credentials, this does not restart the service.
            ApplicationSettings.UseWebProxy = UseWebProxyCheckbox.Checked;
            if (UseWebProxyCheckbox.Checked)
            {
                ApplicationSettings.ProxyUrl = ProxyUrlTextbox.Text;

                ApplicationSettings.ProxyAuthenticationRequired = ProxyAuthenticationCheckbox.Checked;
                if (ApplicationSettings.ProxyAuthenticationRequired)
                {
                    ApplicationSettings.ProxyUsername = ProxyUsernameTextbox.Text;
                    ApplicationSettings.ProxyPassword = PasswordProtector.ConvertToSecureString(ProxyPasswordTextbox.Text);
                }
                else
                {
                    ApplicationSettings.ProxyUsername = null;
                    ApplicationSettings.ProxyPassword = null;
                }
            }
            else
            {
                ApplicationSettings.ProxyUrl = null;

                ApplicationSettings.ProxyAuthenticationRequired = false;

                ApplicationSettings.ProxyUsername = null;
                ApplicationSettings.ProxyPassword = null;
            }

            ApplicationSettings.Save();

            ShowStatusPanel();
        }

        /// <summary>
        /// Cancels filling the settings
        /// </summary>
        private void OnCancelSettingsButton_Click(object sender, MouseEventArgs e)
        {
            ShowStatusPanel();
        }

        /// <summary>
        /// Enables or disables proxy group controls
        /// </summary>
        private void OnUseProxyCheckbox_Changed(object sender, EventArgs e)
        {
            if (UseWebProxyCheckbox.Checked)
            {
                ProxyUrlTextbox.Enabled = true;
                ProxyAuthenticationCheckbox.Enabled = true;

                ProxyUsernameTextbox.Enabled = false;
                ProxyPasswordTextbox.Enabled = false;
            }
            else
            {
                ProxyUrlTextbox.Enabled = false;
                ProxyAuthenticationCheckbox.Enabled = false;

                ProxyUsernameTextbox.Enabled = false;
                ProxyPasswordTextbox.Enabled = false;
            }
        }

        /// <summary>
        /// Enables or disables proxy authentication group controls
        /// </summary>
        private void OnProxyAuthenticationCheckbox_Changed(object sender, EventArgs e)
        {
            if (ProxyAuthenticationCheckbox.Checked)
            {
                ProxyUsernameTextbox.Enabled = true;
                ProxyPasswordTextbox.Enabled = true;
            }
            else
            {
                ProxyUsernameTextbox.Enabled = false;
                ProxyPasswordTextbox.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the status panel
        /// </summary>
        private void ShowStatusPanel()
        {
            // The three panels all fill the form, so exactly one of them must be visible at a
            // time.
            StatusPanel.Visible = true;
            CredentialsPanel.Visible = false;
            SettingsPanel.Visible = false;
        }

        /// <summary>
        /// Shows the credentials panel
        /// </summary>
        private void ShowCredentialsPanel()
        {
            CredentialsPanel.Visible = true;
            StatusPanel.Visible = false;
            SettingsPanel.Visible = false;
        }

        /// <summary>
        /// Shows the settings panel
        /// </summary>
        private void ShowSettingsPanel()
        {
            SettingsPanel.Visible = true;
            StatusPanel.Visible = false;
            CredentialsPanel.Visible = false;
        }
    }
}
