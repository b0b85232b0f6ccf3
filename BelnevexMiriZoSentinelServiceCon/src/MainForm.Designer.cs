namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.ShowCredentialsButton = new System.Windows.Forms.Button();
            this.ServiceStatusMessageLabel = new System.Windows.Forms.Label();
            this.CredentialsPanel = new System.Windows.Forms.Panel();
            this.CredentialsLabel1 = new System.Windows.Forms.Label();
            this.CredentialsLabel2 = new System.Windows.Forms.Label();
            this.CredentialsDivider2 = new System.Windows.Forms.Label();
            this.SentinelSetupUrl = new System.Windows.Forms.Label();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.UsernameLabel = new System.Windows.Forms.Label();
            this.PortalUsernameTextbox = new System.Windows.Forms.TextBox();
            this.PortalPasswordTextbox = new System.Windows.Forms.TextBox();
            this.CredentialsButtonPanel = new System.Windows.Forms.Panel();
            this.CredentialsDivider = new System.Windows.Forms.Label();
            this.CancelCredentialsButton = new System.Windows.Forms.Button();
            this.SaveCredentialsButton = new System.Windows.Forms.Button();
            this.StatusPanel = new System.Windows.Forms.Panel();
            this.ConnectionStatusMessageLabel = new System.Windows.Forms.Label();
            this.BelnevexUrlLabel = new System.Windows.Forms.Label();
            this.AutoRefreshEventsCheckbox = new System.Windows.Forms.CheckBox();
            this.EventListView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.StatusButtonPanel = new System.Windows.Forms.Panel();
            this.StartServiceButton = new System.Windows.Forms.Button();
            this.StatusDivider = new System.Windows.Forms.Label();
            this.StopServiceButton = new System.Windows.Forms.Button();
            this.ShowSettingsButton = new System.Windows.Forms.Button();
            this.ExitButton = new System.Windows.Forms.Button();
            this.SettingsPanel = new System.Windows.Forms.Panel();
            this.SettingsLabel1 = new System.Windows.Forms.Label();
            this.SettingsLabel2 = new System.Windows.Forms.Label();
            this.SettingsDivider2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.SettingsLabel4 = new System.Windows.Forms.Label();
            this.SettingsLabel6 = new System.Windows.Forms.Label();
            this.SettingsLabel5 = new System.Windows.Forms.Label();
            this.UseWebProxyCheckbox = new System.Windows.Forms.CheckBox();
            this.ProxyUsernameTextbox = new System.Windows.Forms.TextBox();
            this.ProxyPasswordTextbox = new System.Windows.Forms.TextBox();
            this.ProxyAuthenticationCheckbox = new System.Windows.Forms.CheckBox();
            this.ProxyUrlTextbox = new System.Windows.Forms.TextBox();
            this.SettingsButtonPanel = new System.Windows.Forms.Panel();
            this.SettingsDivider = new System.Windows.Forms.Label();
            this.CancelSettingsButton = new System.Windows.Forms.Button();
            this.SaveSettingsButton = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.CredentialsPanel.SuspendLayout();
            this.CredentialsButtonPanel.SuspendLayout();
            this.StatusPanel.SuspendLayout();
            this.StatusButtonPanel.SuspendLayout();
            this.SettingsPanel.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SettingsButtonPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // ShowCredentialsButton
            // 
            this.ShowCredentialsButton.Location = new System.Drawing.Point(555, 27);
            this.ShowCredentialsButton.Margin = new System.Windows.Forms.Padding(4);
            this.ShowCredentialsButton.Name = "ShowCredentialsButton";
            this.ShowCredentialsButton.Size = new System.Drawing.Size(149, 34);
            this.ShowCredentialsButton.TabIndex = 0;
            this.ShowCredentialsButton.Text = "Enter credentials";
            this.ShowCredentialsButton.UseVisualStyleBackColor = true;
            this.ShowCredentialsButton.Click += new System.EventHandler(this.OnShowCredentialsButton_Click);
            // 
            // ServiceStatusMessageLabel
            // 
            this.ServiceStatusMessageLabel.AutoSize = true;
            this.ServiceStatusMessageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ServiceStatusMessageLabel.Location = new System.Drawing.Point(37, 27);
            this.ServiceStatusMessageLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ServiceStatusMessageLabel.Name = "ServiceStatusMessageLabel";
            this.ServiceStatusMessageLabel.Size = new System.Drawing.Size(334, 31);
            this.ServiceStatusMessageLabel.TabIndex = 1;
            this.ServiceStatusMessageLabel.Text = "Service status: Updating...";
            // 
            // CredentialsPanel
            // 
            this.CredentialsPanel.Controls.Add(this.pictureBox2);
            this.CredentialsPanel.Controls.Add(this.CredentialsLabel1);
            this.CredentialsPanel.Controls.Add(this.CredentialsLabel2);
            this.CredentialsPanel.Controls.Add(this.CredentialsDivider2);
            this.CredentialsPanel.Controls.Add(this.SentinelSetupUrl);
            this.CredentialsPanel.Controls.Add(this.PasswordLabel);
            this.CredentialsPanel.Controls.Add(this.UsernameLabel);
            this.CredentialsPanel.Controls.Add(this.PortalUsernameTextbox);
            this.CredentialsPanel.Controls.Add(this.PortalPasswordTextbox);
            this.CredentialsPanel.Controls.Add(this.CredentialsButtonPanel);
            this.CredentialsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.CredentialsPanel.Location = new System.Drawing.Point(0, 0);
            this.CredentialsPanel.Margin = new System.Windows.Forms.Padding(4);
            this.CredentialsPanel.Name = "CredentialsPanel";
            this.CredentialsPanel.Size = new System.Drawing.Size(845, 506);
            this.CredentialsPanel.TabIndex = 2;
            this.CredentialsPanel.Visible = false;
            // 
            // CredentialsLabel1
            // 
            this.CredentialsLabel1.AutoSize = true;
            this.CredentialsLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CredentialsLabel1.ForeColor = System.Drawing.Color.SteelBlue;
            this.CredentialsLabel1.Location = new System.Drawing.Point(27, 27);
            this.CredentialsLabel1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CredentialsLabel1.Name = "CredentialsLabel1";
            this.CredentialsLabel1.Size = new System.Drawing.Size(627, 31);
            this.CredentialsLabel1.TabIndex = 0;
            this.CredentialsLabel1.Text = "Please enter Belnevex Sentinel name and password";
            // 
            // CredentialsLabel2
            // 
            this.CredentialsLabel2.AutoSize = true;
            this.CredentialsLabel2.Location = new System.Drawing.Point(27, 66);
            this.CredentialsLabel2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CredentialsLabel2.Name = "CredentialsLabel2";
            this.CredentialsLabel2.Size = new System.Drawing.Size(379, 17);
            this.CredentialsLabel2.TabIndex = 7;
            this.CredentialsLabel2.Text = "These credentials will be used to connect to Belnevex portal";
            // 
            // CredentialsDivider2
            // 
            this.CredentialsDivider2.BackColor = System.Drawing.Color.Gray;
            this.CredentialsDivider2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.CredentialsDivider2.Location = new System.Drawing.Point(27, 111);
            this.CredentialsDivider2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CredentialsDivider2.Name = "CredentialsDivider2";
            this.CredentialsDivider2.Size = new System.Drawing.Size(792, 2);
            this.CredentialsDivider2.TabIndex = 11;
            // 
            // SentinelSetupUrl
            // 
            this.SentinelSetupUrl.AutoSize = true;
            this.SentinelSetupUrl.Cursor = System.Windows.Forms.Cursors.Hand;
            this.SentinelSetupUrl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SentinelSetupUrl.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.SentinelSetupUrl.Location = new System.Drawing.Point(238, 181);
            this.SentinelSetupUrl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SentinelSetupUrl.Name = "SentinelSetupUrl";
            this.SentinelSetupUrl.Size = new System.Drawing.Size(338, 18);
            this.SentinelSetupUrl.TabIndex = 8;
            this.SentinelSetupUrl.Text = "Article: How to obtain the Sentinel login credentials";
            this.SentinelSetupUrl.Click += new System.EventHandler(this.OnSentinelSetupUrl_Click);
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(153, 277);
            this.PasswordLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new System.Drawing.Size(69, 17);
            this.PasswordLabel.TabIndex = 4;
            this.PasswordLabel.Text = "Password";
            // 
            // UsernameLabel
            // 
            this.UsernameLabel.AutoSize = true;
            this.UsernameLabel.Location = new System.Drawing.Point(153, 237);
            this.UsernameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.UsernameLabel.Name = "UsernameLabel";
            this.UsernameLabel.Size = new System.Drawing.Size(73, 17);
            this.UsernameLabel.TabIndex = 3;
            this.UsernameLabel.Text = "Username";
            // 
            // PortalUsernameTextbox
            // 
            this.PortalUsernameTextbox.Location = new System.Drawing.Point(241, 234);
            this.PortalUsernameTextbox.Margin = new System.Windows.Forms.Padding(4);
            this.PortalUsernameTextbox.Name = "PortalUsernameTextbox";
            this.PortalUsernameTextbox.Size = new System.Drawing.Size(569, 22);
            this.PortalUsernameTextbox.TabIndex = 2;
            this.PortalUsernameTextbox.WordWrap = false;
            // 
            // PortalPasswordTextbox
            // 
            this.PortalPasswordTextbox.Location = new System.Drawing.Point(241, 274);
            this.PortalPasswordTextbox.Margin = new System.Windows.Forms.Padding(4);
            this.PortalPasswordTextbox.Name = "PortalPasswordTextbox";
            this.PortalPasswordTextbox.PasswordChar = '*';
            this.PortalPasswordTextbox.Size = new System.Drawing.Size(569, 22);
            this.PortalPasswordTextbox.TabIndex = 5;
            this.PortalPasswordTextbox.WordWrap = false;
            // 
            // CredentialsButtonPanel
            // 
            this.CredentialsButtonPanel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.CredentialsButtonPanel.Controls.Add(this.CredentialsDivider);
            this.CredentialsButtonPanel.Controls.Add(this.CancelCredentialsButton);
            this.CredentialsButtonPanel.Controls.Add(this.SaveCredentialsButton);
            this.CredentialsButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.CredentialsButtonPanel.Location = new System.Drawing.Point(0, 420);
            this.CredentialsButtonPanel.Margin = new System.Windows.Forms.Padding(4);
            this.CredentialsButtonPanel.Name = "CredentialsButtonPanel";
            this.CredentialsButtonPanel.Size = new System.Drawing.Size(845, 86);
            this.CredentialsButtonPanel.TabIndex = 10;
            // 
            // CredentialsDivider
            // 
            this.CredentialsDivider.BackColor = System.Drawing.Color.Gray;
            this.CredentialsDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.CredentialsDivider.Location = new System.Drawing.Point(0, 0);
            this.CredentialsDivider.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CredentialsDivider.Name = "CredentialsDivider";
            this.CredentialsDivider.Size = new System.Drawing.Size(845, 2);
            this.CredentialsDivider.TabIndex = 10;
            // 
            // CancelCredentialsButton
            // 
            this.CancelCredentialsButton.Location = new System.Drawing.Point(712, 27);
            this.CancelCredentialsButton.Margin = new System.Windows.Forms.Padding(4);
            this.CancelCredentialsButton.Name = "CancelCredentialsButton";
            this.CancelCredentialsButton.Size = new System.Drawing.Size(100, 34);
            this.CancelCredentialsButton.TabIndex = 6;
            this.CancelCredentialsButton.Text = "Cancel";
            this.CancelCredentialsButton.UseVisualStyleBackColor = true;
            this.CancelCredentialsButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnCancelCredentialsButton_Click);
            // 
            // SaveCredentialsButton
            // 
            this.SaveCredentialsButton.Location = new System.Drawing.Point(584, 27);
            this.SaveCredentialsButton.Margin = new System.Windows.Forms.Padding(4);
            this.SaveCredentialsButton.Name = "SaveCredentialsButton";
            this.SaveCredentialsButton.Size = new System.Drawing.Size(100, 34);
            this.SaveCredentialsButton.TabIndex = 1;
            this.SaveCredentialsButton.Text = "OK";
            this.SaveCredentialsButton.UseVisualStyleBackColor = true;
            this.SaveCredentialsButton.Click += new System.EventHandler(this.OnSaveCredentialsButton_Click);
            // 
            // StatusPanel
            // 
            this.StatusPanel.BackColor = System.Drawing.Color.White;
            this.StatusPanel.Controls.Add(this.ConnectionStatusMessageLabel);
            this.StatusPanel.Controls.Add(this.BelnevexUrlLabel);
            this.StatusPanel.Controls.Add(this.ServiceStatusMessageLabel);
            this.StatusPanel.Controls.Add(this.AutoRefreshEventsCheckbox);
            this.StatusPanel.Controls.Add(this.EventListView);
            this.StatusPanel.Controls.Add(this.StatusButtonPanel);
            this.StatusPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StatusPanel.Location = new System.Drawing.Point(0, 0);
            this.StatusPanel.Margin = new System.Windows.Forms.Padding(4);
            this.StatusPanel.Name = "StatusPanel";
            this.StatusPanel.Size = new System.Drawing.Size(845, 506);
            this.StatusPanel.TabIndex = 2;
            // 
            // ConnectionStatusMessageLabel
            // 
            this.ConnectionStatusMessageLabel.AutoSize = true;
            this.ConnectionStatusMessageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ConnectionStatusMessageLabel.Location = new System.Drawing.Point(40, 71);
            this.ConnectionStatusMessageLabel.Name = "ConnectionStatusMessageLabel";
            this.ConnectionStatusMessageLabel.Size = new System.Drawing.Size(273, 25);
            this.ConnectionStatusMessageLabel.TabIndex = 10;
            this.ConnectionStatusMessageLabel.Text = "Connection status: Updating...";
            // 
            // BelnevexUrlLabel
            // 
            this.BelnevexUrlLabel.AutoSize = true;
            this.BelnevexUrlLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.BelnevexUrlLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BelnevexUrlLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.BelnevexUrlLabel.Location = new System.Drawing.Point(691, 382);
            this.BelnevexUrlLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.BelnevexUrlLabel.Name = "BelnevexUrlLabel";
            this.BelnevexUrlLabel.Size = new System.Drawing.Size(119, 17);
            this.BelnevexUrlLabel.TabIndex = 3;
            this.BelnevexUrlLabel.Text = "www.vendor.example";
            this.BelnevexUrlLabel.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnBelnevexUrl_Click);
            // 
            // AutoRefreshEventsCheckbox
            // 
            this.AutoRefreshEventsCheckbox.AutoSize = true;
            this.AutoRefreshEventsCheckbox.Checked = true;
            this.AutoRefreshEventsCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AutoRefreshEventsCheckbox.Location = new System.Drawing.Point(35, 377);
            this.AutoRefreshEventsCheckbox.Margin = new System.Windows.Forms.Padding(4);
            this.AutoRefreshEventsCheckbox.Name = "AutoRefreshEventsCheckbox";
            this.AutoRefreshEventsCheckbox.Size = new System.Drawing.Size(113, 21);
            this.AutoRefreshEventsCheckbox.TabIndex = 6;
            this.AutoRefreshEventsCheckbox.Text = "Auto Refresh";
            this.AutoRefreshEventsCheckbox.UseVisualStyleBackColor = true;
            this.AutoRefreshEventsCheckbox.CheckedChanged += new System.EventHandler(this.OnAutoRefreshEventsCheckbox_Changed);
            // 
            // EventListView
            // 
            this.EventListView.BackColor = System.Drawing.Color.WhiteSmoke;
            this.EventListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.EventListView.FullRowSelect = true;
            this.EventListView.GridLines = true;
            this.EventListView.Location = new System.Drawing.Point(35, 118);
            this.EventListView.Margin = new System.Windows.Forms.Padding(4);
            this.EventListView.Name = "EventListView";
            this.EventListView.Size = new System.Drawing.Size(772, 240);
            this.EventListView.TabIndex = 5;
            this.EventListView.UseCompatibleStateImageBehavior = false;
            this.EventListView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Time";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Last events (newest first)";
            this.columnHeader2.Width = 470;
            // 
            // StatusButtonPanel
            // 
            this.StatusButtonPanel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.StatusButtonPanel.Controls.Add(this.StartServiceButton);
            this.StatusButtonPanel.Controls.Add(this.StatusDivider);
            this.StatusButtonPanel.Controls.Add(this.StopServiceButton);
            this.StatusButtonPanel.Controls.Add(this.ShowSettingsButton);
            this.StatusButtonPanel.Controls.Add(this.ExitButton);
            this.StatusButtonPanel.Controls.Add(this.ShowCredentialsButton);
            this.StatusButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.StatusButtonPanel.Location = new System.Drawing.Point(0, 420);
            this.StatusButtonPanel.Margin = new System.Windows.Forms.Padding(4);
            this.StatusButtonPanel.Name = "StatusButtonPanel";
            this.StatusButtonPanel.Size = new System.Drawing.Size(845, 86);
            this.StatusButtonPanel.TabIndex = 9;
            // 
            // StartServiceButton
            // 
            this.StartServiceButton.Location = new System.Drawing.Point(367, 27);
            this.StartServiceButton.Margin = new System.Windows.Forms.Padding(4);
            this.StartServiceButton.Name = "StartServiceButton";
            this.StartServiceButton.Size = new System.Drawing.Size(100, 34);
            this.StartServiceButton.TabIndex = 10;
            this.StartServiceButton.Text = "Start service";
            this.StartServiceButton.UseVisualStyleBackColor = true;
            this.StartServiceButton.Click += new System.EventHandler(this.OnStartServiceButton_Click);
            // 
            // StatusDivider
            // 
            this.StatusDivider.BackColor = System.Drawing.Color.Gray;
            this.StatusDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.StatusDivider.Location = new System.Drawing.Point(0, 0);
            this.StatusDivider.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.StatusDivider.Name = "StatusDivider";
            this.StatusDivider.Size = new System.Drawing.Size(845, 2);
            this.StatusDivider.TabIndex = 9;
            // 
            // StopServiceButton
            // 
            this.StopServiceButton.Location = new System.Drawing.Point(228, 27);
            this.StopServiceButton.Margin = new System.Windows.Forms.Padding(4);
            this.StopServiceButton.Name = "StopServiceButton";
            this.StopServiceButton.Size = new System.Drawing.Size(131, 34);
            this.StopServiceButton.TabIndex = 7;
            this.StopServiceButton.Text = "Stop service";
            this.StopServiceButton.UseVisualStyleBackColor = true;
            this.StopServiceButton.Click += new System.EventHandler(this.OnStopServiceButton_Click);
            // 
            // ShowSettingsButton
            // 
            this.ShowSettingsButton.Location = new System.Drawing.Point(37, 27);
            this.ShowSettingsButton.Margin = new System.Windows.Forms.Padding(4);
            this.ShowSettingsButton.Name = "ShowSettingsButton";
            this.ShowSettingsButton.Size = new System.Drawing.Size(100, 34);
            this.ShowSettingsButton.TabIndex = 8;
            this.ShowSettingsButton.Text = "Settings";
            this.ShowSettingsButton.UseVisualStyleBackColor = true;
            this.ShowSettingsButton.Click += new System.EventHandler(this.OnShowSettingsButton_Click);
            // 
            // ExitButton
            // 
            this.ExitButton.Location = new System.Drawing.Point(712, 27);
            this.ExitButton.Margin = new System.Windows.Forms.Padding(4);
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Size = new System.Drawing.Size(100, 34);
            this.ExitButton.TabIndex = 4;
            this.ExitButton.Text = "Close";
            this.ExitButton.UseVisualStyleBackColor = true;
            this.ExitButton.Click += new System.EventHandler(this.OnExitButton_Click);
            // 
            // SettingsPanel
            // 
            this.SettingsPanel.BackColor = System.Drawing.Color.White;
            this.SettingsPanel.Controls.Add(this.SettingsLabel1);
            this.SettingsPanel.Controls.Add(this.SettingsLabel2);
            this.SettingsPanel.Controls.Add(this.pictureBox1);
            this.SettingsPanel.Controls.Add(this.SettingsDivider2);
            this.SettingsPanel.Controls.Add(this.groupBox1);
            this.SettingsPanel.Controls.Add(this.SettingsButtonPanel);
            this.SettingsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SettingsPanel.Location = new System.Drawing.Point(0, 0);
            this.SettingsPanel.Margin = new System.Windows.Forms.Padding(4);
            this.SettingsPanel.Name = "SettingsPanel";
            this.SettingsPanel.Size = new System.Drawing.Size(845, 506);
            this.SettingsPanel.TabIndex = 8;
            // 
            // SettingsLabel1
            // 
            this.SettingsLabel1.AutoSize = true;
            this.SettingsLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SettingsLabel1.ForeColor = System.Drawing.Color.Firebrick;
            this.SettingsLabel1.Location = new System.Drawing.Point(20, 27);
            this.SettingsLabel1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsLabel1.Name = "SettingsLabel1";
            this.SettingsLabel1.Size = new System.Drawing.Size(351, 31);
            this.SettingsLabel1.TabIndex = 0;
            this.SettingsLabel1.Text = "Sentinel application settings";
            // 
            // SettingsLabel2
            // 
            this.SettingsLabel2.AutoSize = true;
            this.SettingsLabel2.Location = new System.Drawing.Point(27, 66);
            this.SettingsLabel2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsLabel2.Name = "SettingsLabel2";
            this.SettingsLabel2.Size = new System.Drawing.Size(355, 17);
            this.SettingsLabel2.TabIndex = 3;
            this.SettingsLabel2.Text = "Adjust these settings to modify the application behavior";
            // 
            // SettingsDivider2
            // 
            this.SettingsDivider2.BackColor = System.Drawing.Color.Gray;
            this.SettingsDivider2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.SettingsDivider2.Location = new System.Drawing.Point(27, 111);
            this.SettingsDivider2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsDivider2.Name = "SettingsDivider2";
            this.SettingsDivider2.Size = new System.Drawing.Size(792, 2);
            this.SettingsDivider2.TabIndex = 15;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.SettingsLabel4);
            this.groupBox1.Controls.Add(this.SettingsLabel5);
            this.groupBox1.Controls.Add(this.SettingsLabel6);
            this.groupBox1.Controls.Add(this.ProxyUrlTextbox);
            this.groupBox1.Controls.Add(this.UseWebProxyCheckbox);
            this.groupBox1.Controls.Add(this.ProxyUsernameTextbox);
            this.groupBox1.Controls.Add(this.ProxyPasswordTextbox);
            this.groupBox1.Controls.Add(this.ProxyAuthenticationCheckbox);
            this.groupBox1.Location = new System.Drawing.Point(27, 151);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox1.Size = new System.Drawing.Size(792, 247);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Proxy settings";
            // 
            // SettingsLabel4
            // 
            this.SettingsLabel4.AutoSize = true;
            this.SettingsLabel4.Location = new System.Drawing.Point(40, 38);
            this.SettingsLabel4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsLabel4.Name = "SettingsLabel4";
            this.SettingsLabel4.Size = new System.Drawing.Size(69, 17);
            this.SettingsLabel4.TabIndex = 5;
            this.SettingsLabel4.Text = "Proxy Url:";
            // 
            // SettingsLabel6
            // 
            this.SettingsLabel6.AutoSize = true;
            this.SettingsLabel6.Location = new System.Drawing.Point(36, 167);
            this.SettingsLabel6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsLabel6.Name = "SettingsLabel6";
            this.SettingsLabel6.Size = new System.Drawing.Size(73, 17);
            this.SettingsLabel6.TabIndex = 9;
            this.SettingsLabel6.Text = "Password:";
            // 
            // SettingsLabel5
            // 
            this.SettingsLabel5.AutoSize = true;
            this.SettingsLabel5.Location = new System.Drawing.Point(32, 126);
            this.SettingsLabel5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsLabel5.Name = "SettingsLabel5";
            this.SettingsLabel5.Size = new System.Drawing.Size(77, 17);
            this.SettingsLabel5.TabIndex = 8;
            this.SettingsLabel5.Text = "Username:";
            // 
            // UseWebProxyCheckbox
            // 
            this.UseWebProxyCheckbox.AutoSize = true;
            this.UseWebProxyCheckbox.Location = new System.Drawing.Point(129, 66);
            this.UseWebProxyCheckbox.Margin = new System.Windows.Forms.Padding(4);
            this.UseWebProxyCheckbox.Name = "UseWebProxyCheckbox";
            this.UseWebProxyCheckbox.Size = new System.Drawing.Size(122, 21);
            this.UseWebProxyCheckbox.TabIndex = 11;
            this.UseWebProxyCheckbox.Text = "Use web proxy";
            this.UseWebProxyCheckbox.UseVisualStyleBackColor = true;
            this.UseWebProxyCheckbox.CheckedChanged += new System.EventHandler(this.OnUseProxyCheckbox_Changed);
            // 
            // ProxyUsernameTextbox
            // 
            this.ProxyUsernameTextbox.Location = new System.Drawing.Point(129, 125);
            this.ProxyUsernameTextbox.Margin = new System.Windows.Forms.Padding(4);
            this.ProxyUsernameTextbox.Name = "ProxyUsernameTextbox";
            this.ProxyUsernameTextbox.Size = new System.Drawing.Size(632, 22);
            this.ProxyUsernameTextbox.TabIndex = 12;
            // 
            // ProxyPasswordTextbox
            // 
            this.ProxyPasswordTextbox.Location = new System.Drawing.Point(129, 164);
            this.ProxyPasswordTextbox.Margin = new System.Windows.Forms.Padding(4);
            this.ProxyPasswordTextbox.Name = "ProxyPasswordTextbox";
            this.ProxyPasswordTextbox.PasswordChar = '*';
            this.ProxyPasswordTextbox.Size = new System.Drawing.Size(632, 22);
            this.ProxyPasswordTextbox.TabIndex = 13;
            // 
            // ProxyAuthenticationCheckbox
            // 
            this.ProxyAuthenticationCheckbox.AutoSize = true;
            this.ProxyAuthenticationCheckbox.Location = new System.Drawing.Point(129, 198);
            this.ProxyAuthenticationCheckbox.Margin = new System.Windows.Forms.Padding(4);
            this.ProxyAuthenticationCheckbox.Name = "ProxyAuthenticationCheckbox";
            this.ProxyAuthenticationCheckbox.Size = new System.Drawing.Size(215, 21);
            this.ProxyAuthenticationCheckbox.TabIndex = 14;
            this.ProxyAuthenticationCheckbox.Text = "Proxy authentication required";
            this.ProxyAuthenticationCheckbox.UseVisualStyleBackColor = true;
            this.ProxyAuthenticationCheckbox.CheckedChanged += new System.EventHandler(this.OnProxyAuthenticationCheckbox_Changed);
            // 
            // ProxyUrlTextbox
            // 
            this.ProxyUrlTextbox.Location = new System.Drawing.Point(129, 35);
            this.ProxyUrlTextbox.Margin = new System.Windows.Forms.Padding(4);
            this.ProxyUrlTextbox.Name = "ProxyUrlTextbox";
            this.ProxyUrlTextbox.Size = new System.Drawing.Size(632, 22);
            this.ProxyUrlTextbox.TabIndex = 10;
            // 
            // SettingsButtonPanel
            // 
            this.SettingsButtonPanel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.SettingsButtonPanel.Controls.Add(this.SettingsDivider);
            this.SettingsButtonPanel.Controls.Add(this.CancelSettingsButton);
            this.SettingsButtonPanel.Controls.Add(this.SaveSettingsButton);
            this.SettingsButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.SettingsButtonPanel.Location = new System.Drawing.Point(0, 420);
            this.SettingsButtonPanel.Margin = new System.Windows.Forms.Padding(4);
            this.SettingsButtonPanel.Name = "SettingsButtonPanel";
            this.SettingsButtonPanel.Size = new System.Drawing.Size(845, 86);
            this.SettingsButtonPanel.TabIndex = 14;
            // 
            // SettingsDivider
            // 
            this.SettingsDivider.BackColor = System.Drawing.Color.Gray;
            this.SettingsDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.SettingsDivider.Location = new System.Drawing.Point(0, 0);
            this.SettingsDivider.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SettingsDivider.Name = "SettingsDivider";
            this.SettingsDivider.Size = new System.Drawing.Size(845, 2);
            this.SettingsDivider.TabIndex = 10;
            // 
            // CancelSettingsButton
            // 
            this.CancelSettingsButton.Location = new System.Drawing.Point(712, 27);
            this.CancelSettingsButton.Margin = new System.Windows.Forms.Padding(4);
            this.CancelSettingsButton.Name = "CancelSettingsButton";
            this.CancelSettingsButton.Size = new System.Drawing.Size(100, 34);
            this.CancelSettingsButton.TabIndex = 2;
            this.CancelSettingsButton.Text = "Cancel";
            this.CancelSettingsButton.UseVisualStyleBackColor = true;
            this.CancelSettingsButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnCancelSettingsButton_Click);
            // 
            // SaveSettingsButton
            // 
            this.SaveSettingsButton.BackColor = System.Drawing.SystemColors.Control;
            this.SaveSettingsButton.Location = new System.Drawing.Point(584, 27);
            this.SaveSettingsButton.Margin = new System.Windows.Forms.Padding(4);
            this.SaveSettingsButton.Name = "SaveSettingsButton";
            this.SaveSettingsButton.Size = new System.Drawing.Size(100, 36);
            this.SaveSettingsButton.TabIndex = 1;
            this.SaveSettingsButton.Text = "OK";
            this.SaveSettingsButton.UseVisualStyleBackColor = true;
            this.SaveSettingsButton.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnSaveSettingsButton_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::Belnevex.MiriZo.Sentinel.ServiceConfigurator.Properties.Resources.imageUser;
            this.pictureBox2.Location = new System.Drawing.Point(37, 218);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(80, 80);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 12;
            this.pictureBox2.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::Belnevex.MiriZo.Sentinel.ServiceConfigurator.Properties.Resources.imageCogs;
            this.pictureBox1.Location = new System.Drawing.Point(732, 16);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(80, 80);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 16;
            this.pictureBox1.TabStop = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(845, 506);
            this.Controls.Add(this.StatusPanel);
            this.Controls.Add(this.CredentialsPanel);
            this.Controls.Add(this.SettingsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Belnevex Sentinel Service";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.CredentialsPanel.ResumeLayout(false);
            this.CredentialsPanel.PerformLayout();
            this.CredentialsButtonPanel.ResumeLayout(false);
            this.StatusPanel.ResumeLayout(false);
            this.StatusPanel.PerformLayout();
            this.StatusButtonPanel.ResumeLayout(false);
            this.SettingsPanel.ResumeLayout(false);
            this.SettingsPanel.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.SettingsButtonPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button ShowCredentialsButton;
        private System.Windows.Forms.Label ServiceStatusMessageLabel;
        private System.Windows.Forms.Panel CredentialsPanel;
        private System.Windows.Forms.Label CredentialsLabel1;
        private System.Windows.Forms.Button SaveCredentialsButton;
        private System.Windows.Forms.Panel StatusPanel;
        private System.Windows.Forms.TextBox PortalUsernameTextbox;
        private System.Windows.Forms.Label BelnevexUrlLabel;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.ListView EventListView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.CheckBox AutoRefreshEventsCheckbox;
        private System.Windows.Forms.ColumnHeader columnHeader2;
private System.Windows.Forms.Button StopServiceButton;
        private System.Windows.Forms.Label UsernameLabel;
        private System.Windows.Forms.TextBox PortalPasswordTextbox;
        private System.Windows.Forms.Label PasswordLabel;
        private System.Windows.Forms.Button CancelCredentialsButton;
        private System.Windows.Forms.Panel SettingsPanel;
        private System.Windows.Forms.Button CancelSettingsButton;
private System.Windows.Forms.Button SaveSettingsButton;
        private System.Windows.Forms.Label SettingsLabel1;
private System.Windows.Forms.Button ShowSettingsButton;
        private System.Windows.Forms.Label SentinelSetupUrl;
        private System.Windows.Forms.Label CredentialsLabel2;
        private System.Windows.Forms.Label SettingsLabel2;
        private System.Windows.Forms.Label SettingsLabel4;
        private System.Windows.Forms.Label SettingsLabel5;
        private System.Windows.Forms.Label SettingsLabel6;
        private System.Windows.Forms.TextBox ProxyUrlTextbox;
        private System.Windows.Forms.TextBox ProxyUsernameTextbox;
        private System.Windows.Forms.TextBox ProxyPasswordTextbox;
        private System.Windows.Forms.CheckBox ProxyAuthenticationCheckbox;
        private System.Windows.Forms.CheckBox UseWebProxyCheckbox;
        private System.Windows.Forms.Panel SettingsButtonPanel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Panel StatusButtonPanel;
        private System.Windows.Forms.Panel CredentialsButtonPanel;
        private System.Windows.Forms.Label StatusDivider;
        private System.Windows.Forms.Label SettingsDivider;
        private System.Windows.Forms.Label CredentialsDivider;
        private System.Windows.Forms.Label CredentialsDivider2;
        private System.Windows.Forms.Label SettingsDivider2;
        private System.Windows.Forms.Label ConnectionStatusMessageLabel;
        private System.Windows.Forms.Button StartServiceButton;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
    }
}
