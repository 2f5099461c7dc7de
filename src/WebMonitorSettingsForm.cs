/*
 * A modal dialog edits a copy of a web monitor config. The constructor clones the input, or a
 * default when it is null, builds the controls and loads the values into them. ReadConfig turns
 * the controls back into a fresh config. The test, copy-PHP-config and OK handlers check that
 * config with ValidateConfig, and only OK stores it in ResultConfig. WebMonitorTokenHelper
 * generates random hex tokens and renders a PHP constants file from the two tokens. The caller
 * supplies a device-info provider, a folder-open action and an optional translator for labels and
 * messages.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ValraVio
{
    internal class WebMonitorSettingsForm : Form
    {
        /// <summary>
        /// Invoked on each connection test, so every test sends the device info current at that
        /// moment.
        /// </summary>
        private readonly Func<WebMonitorDeviceInfo> deviceInfoProvider;
        /// <summary>
        /// Optional; the open-folder button does nothing when this is null.
        /// </summary>
        private readonly Action openWebFolderAction;
        private readonly Func<string, string> translate;
        private CheckBox checkBoxEnabled;
        private TextBox textBoxApiUrl;
        private TextBox textBoxApiToken;
        private TextBox textBoxAdminToken;
        private TextBox textBoxDeviceId;
        private TextBox textBoxDeviceName;
        private CheckBox checkBoxSendRx;
        private CheckBox checkBoxSendTx;
        private CheckBox checkBoxSendSystem;
        private NumericUpDown numericFlushInterval;
        private NumericUpDown numericHeartbeatInterval;
        private NumericUpDown numericMaxBuffer;
        private Button buttonTest;
        private Button buttonGenerateTokens;
        private Button buttonCopyApiToken;
        private Button buttonCopyAdminToken;
        private Button buttonCopyPhpConfig;
        private Button buttonOpenWebFolder;
        private Button buttonOk;
        private Button buttonCancel;

        /// <summary>
        /// Holds the clone of the input until OK passes validation, then the config read from the
        /// controls; after Cancel it still equals the clone, so edits never reach the caller's
        /// object.
        /// </summary>
        public WebMonitorConfig ResultConfig { get; private set; }

        public WebMonitorSettingsForm(WebMonitorConfig config, Func<WebMonitorDeviceInfo> deviceInfoProvider, Action openWebFolderAction, Func<string, string> translate)
        {
            this.deviceInfoProvider = deviceInfoProvider;
            this.openWebFolderAction = openWebFolderAction;
            this.translate = translate;
            // Cloning keeps the caller's object unmodified while the dialog is open.
            ResultConfig = CloneConfig(config ?? new WebMonitorConfig());

            // Must run before LoadConfig, which writes into the controls created here.
            InitializeComponent();
            LoadConfig(ResultConfig);
        }

        /// <summary>
        /// Without a translator the key itself is shown, e.g. the label reads "WebMonitor.ApiUrl".
        /// </summary>
        private string T(string key)
        {
            if (translate == null)
            {
                return key;
            }

            return translate(key);
        }

        /// <summary>
        /// Lays out a two-column table: a 155 px label column and a filling input column. Rows 0 to
        /// 10 come from AddRow at 34 px each, row 11 is an 8 px spacer, row 12 a 72 px description
        /// and row 13 a 42 px button bar, both spanning two columns. The button bar flows right to
        /// left, so Cancel, added first, sits rightmost, then OK, Test and Open folder.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "SST Web Monitor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 570);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(12);
            layout.ColumnCount = 2;
            layout.RowCount = 14;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            checkBoxEnabled = new CheckBox();
            checkBoxEnabled.Text = "";
            checkBoxEnabled.AutoSize = true;

            textBoxApiUrl = new TextBox();
            textBoxApiUrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            textBoxApiToken = new TextBox();
            textBoxApiToken.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            textBoxAdminToken = new TextBox();
            textBoxAdminToken.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            textBoxDeviceId = new TextBox();
            textBoxDeviceId.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            textBoxDeviceName = new TextBox();
            textBoxDeviceName.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            checkBoxSendRx = new CheckBox();
            checkBoxSendRx.Text = "RX";
            checkBoxSendRx.AutoSize = true;
            checkBoxSendTx = new CheckBox();
            checkBoxSendTx.Text = "TX";
            checkBoxSendTx.AutoSize = true;
            checkBoxSendSystem = new CheckBox();
            checkBoxSendSystem.Text = "SYS";
            checkBoxSendSystem.AutoSize = true;

            numericFlushInterval = new NumericUpDown();
            numericFlushInterval.Minimum = 250;
            numericFlushInterval.Maximum = 60000;
            numericFlushInterval.Increment = 250;
            numericFlushInterval.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            numericHeartbeatInterval = new NumericUpDown();
            numericHeartbeatInterval.Minimum = 5;
            numericHeartbeatInterval.Maximum = 3600;
            numericHeartbeatInterval.Increment = 5;
            numericHeartbeatInterval.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            numericMaxBuffer = new NumericUpDown();
            numericMaxBuffer.Minimum = 10;
            numericMaxBuffer.Maximum = 100000;
            numericMaxBuffer.Increment = 100;
            numericMaxBuffer.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            buttonTest = new Button();
            buttonTest.Text = T("WebMonitor.Button.TestConnection");
            buttonTest.Width = 110;

            buttonGenerateTokens = new Button();
            buttonGenerateTokens.Text = T("WebMonitor.Button.GenerateTokens");
            buttonGenerateTokens.Width = 140;

            buttonCopyApiToken = new Button();
            buttonCopyApiToken.Text = T("WebMonitor.Button.CopyApiToken");
            buttonCopyApiToken.Width = 130;

            buttonCopyAdminToken = new Button();
            buttonCopyAdminToken.Text = T("WebMonitor.Button.CopyAdminToken");
            buttonCopyAdminToken.Width = 145;

            buttonCopyPhpConfig = new Button();
            buttonCopyPhpConfig.Text = T("WebMonitor.Button.CopyPhpConfig");
            buttonCopyPhpConfig.Width = 130;

            buttonOpenWebFolder = new Button();
            buttonOpenWebFolder.Text = T("WebMonitor.Button.OpenWebFolder");
            buttonOpenWebFolder.Width = 210;

            buttonOk = new Button();
            buttonOk.Text = "OK";
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Width = 90;

            buttonCancel = new Button();
            buttonCancel.Text = T("WebMonitor.Button.Cancel");
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Width = 90;

            FlowLayoutPanel sendPanel = new FlowLayoutPanel();
            sendPanel.Dock = DockStyle.Fill;
            sendPanel.AutoSize = true;
            sendPanel.Controls.Add(checkBoxSendRx);
            sendPanel.Controls.Add(checkBoxSendTx);
            sendPanel.Controls.Add(checkBoxSendSystem);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Dock = DockStyle.Fill;

            FlowLayoutPanel tokenPanel = new FlowLayoutPanel();
            tokenPanel.Dock = DockStyle.Fill;
            tokenPanel.AutoSize = true;
            tokenPanel.Padding = new Padding(0);
            tokenPanel.Margin = new Padding(0);
            tokenPanel.Controls.Add(buttonGenerateTokens);
            tokenPanel.Controls.Add(buttonCopyApiToken);
            tokenPanel.Controls.Add(buttonCopyAdminToken);
            tokenPanel.Controls.Add(buttonCopyPhpConfig);

            Label descriptionLabel = new Label();
            descriptionLabel.AutoSize = false;
            descriptionLabel.Dock = DockStyle.Fill;
            descriptionLabel.TextAlign = ContentAlignment.MiddleLeft;
            descriptionLabel.Text = T("WebMonitor.Description");
            buttonPanel.Controls.Add(buttonCancel);
            buttonPanel.Controls.Add(buttonOk);
            buttonPanel.Controls.Add(buttonTest);
            buttonPanel.Controls.Add(buttonOpenWebFolder);

            AddRow(layout, 0, T("WebMonitor.Enable"), checkBoxEnabled);
            AddRow(layout, 1, T("WebMonitor.ApiUrl"), textBoxApiUrl);
            AddRow(layout, 2, T("WebMonitor.ApiToken"), textBoxApiToken);
            AddRow(layout, 3, T("WebMonitor.AdminToken"), textBoxAdminToken);
            AddRow(layout, 4, "", tokenPanel);
            AddRow(layout, 5, T("WebMonitor.DeviceId"), textBoxDeviceId);
            AddRow(layout, 6, T("WebMonitor.DeviceName"), textBoxDeviceName);
            AddRow(layout, 7, T("WebMonitor.Send"), sendPanel);
            AddRow(layout, 8, T("WebMonitor.IntervalMs"), numericFlushInterval);
            AddRow(layout, 9, T("WebMonitor.HeartbeatSeconds"), numericHeartbeatInterval);
            AddRow(layout, 10, T("WebMonitor.BufferItems"), numericMaxBuffer);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            layout.Controls.Add(descriptionLabel, 0, 12);
            layout.SetColumnSpan(descriptionLabel, 2);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.Controls.Add(buttonPanel, 0, 13);
            layout.SetColumnSpan(buttonPanel, 2);

            Controls.Add(layout);

            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            buttonOk.Click += new EventHandler(this.buttonOk_Click);
            buttonTest.Click += new EventHandler(this.buttonTest_Click);
            buttonGenerateTokens.Click += new EventHandler(this.buttonGenerateTokens_Click);
            buttonCopyApiToken.Click += new EventHandler(this.buttonCopyApiToken_Click);
            buttonCopyAdminToken.Click += new EventHandler(this.buttonCopyAdminToken_Click);
            buttonCopyPhpConfig.Click += new EventHandler(this.buttonCopyPhpConfig_Click);
            buttonOpenWebFolder.Click += new EventHandler(this.buttonOpenWebFolder_Click);
        }

        /// <summary>
        /// Each call appends one row style, so the styles line up with rows only while calls come
        /// in row order 0, 1, 2 and so on. Check boxes dock left rather than fill.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            Label label = new Label();
            label.Text = labelText;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Dock = DockStyle.Fill;
            control.Dock = control is CheckBox ? DockStyle.Left : DockStyle.Fill;

            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        private void LoadConfig(WebMonitorConfig config)
        {
            checkBoxEnabled.Checked = config.Enabled;
            textBoxApiUrl.Text = config.ApiUrl ?? "";
            textBoxApiToken.Text = config.ApiToken ?? "";
            textBoxAdminToken.Text = config.AdminToken ?? "";
            textBoxDeviceId.Text = config.DeviceId ?? "";
            textBoxDeviceName.Text = config.DeviceName ?? "";
            checkBoxSendRx.Checked = config.SendRx;
            checkBoxSendTx.Checked = config.SendTx;
            checkBoxSendSystem.Checked = config.SendSystem;
            // Clamps before assigning, because NumericUpDown.Value throws
            // ArgumentOutOfRangeException outside Minimum to Maximum. For example, a stored
            // FlushIntervalMs of 100 shows as 250 and 90000 shows as 60000. The same applies to
            // heartbeat (5 to 3600) and buffer (10 to 100000).
            numericFlushInterval.Value = Math.Min(numericFlushInterval.Maximum, Math.Max(numericFlushInterval.Minimum, config.FlushIntervalMs));
            numericHeartbeatInterval.Value = Math.Min(numericHeartbeatInterval.Maximum, Math.Max(numericHeartbeatInterval.Minimum, config.HeartbeatIntervalSeconds));
            numericMaxBuffer.Value = Math.Min(numericMaxBuffer.Maximum, Math.Max(numericMaxBuffer.Minimum, config.MaxBufferItems));
        }

        /// <summary>
        /// Builds a new object on each call, so unsaved edits never touch ResultConfig. Trimming
        /// turns whitespace-only entries into empty strings, which validation then rejects.
        /// </summary>
        private WebMonitorConfig ReadConfig()
        {
            WebMonitorConfig config = new WebMonitorConfig();
            config.Enabled = checkBoxEnabled.Checked;
            config.ApiUrl = textBoxApiUrl.Text.Trim();
            config.ApiToken = textBoxApiToken.Text.Trim();
            config.AdminToken = textBoxAdminToken.Text.Trim();
            config.DeviceId = textBoxDeviceId.Text.Trim();
            config.DeviceName = textBoxDeviceName.Text.Trim();
            config.SendRx = checkBoxSendRx.Checked;
            config.SendTx = checkBoxSendTx.Checked;
            config.SendSystem = checkBoxSendSystem.Checked;
            config.FlushIntervalMs = Convert.ToInt32(numericFlushInterval.Value);
            config.HeartbeatIntervalSeconds = Convert.ToInt32(numericHeartbeatInterval.Value);
            config.MaxBufferItems = Convert.ToInt32(numericMaxBuffer.Value);
            return config;
        }

        /// <summary>
        /// Validates with allowDisabled false, so a test needs every required field even when
        /// monitoring is unticked. The button stays disabled during the await so tests cannot
        /// overlap, and finally re-enables it after success or failure.
        /// </summary>
        private async void buttonTest_Click(object sender, EventArgs e)
        {
            WebMonitorConfig config = ReadConfig();
            string validationError = ValidateConfig(config, false);
            if (!String.IsNullOrEmpty(validationError))
            {
                MessageBox.Show(validationError, "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            buttonTest.Enabled = false;
            try
            {
                // The provider call sits inside the try, so an exception it throws is reported
                // like a failed connection.
                await WebMonitorService.TestConnectionAsync(config, deviceInfoProvider());
                MessageBox.Show("Testovací zpráva byla odeslána.", "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Test spojení selhal:\r\n" + ex.Message, "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                buttonTest.Enabled = true;
            }
        }

        /// <summary>
        /// Asks first because both token fields are overwritten; the new tokens exist only in the
        /// text boxes until OK is accepted.
        /// </summary>
        private void buttonGenerateTokens_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(T("WebMonitor.Message.GenerateTokensConfirm"), "SST Web Monitor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            textBoxApiToken.Text = WebMonitorTokenHelper.GenerateApiToken();
            textBoxAdminToken.Text = WebMonitorTokenHelper.GenerateAdminToken();
        }

        /// <summary>
        /// A token that is empty after trimming copies nothing and shows no message.
        /// </summary>
        private void buttonCopyApiToken_Click(object sender, EventArgs e)
        {
            string token = textBoxApiToken.Text.Trim();
            if (token.Length == 0)
            {
                return;
            }

            Clipboard.SetText(token);
            MessageBox.Show(T("WebMonitor.Message.ApiTokenCopied"), "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void buttonCopyAdminToken_Click(object sender, EventArgs e)
        {
            string token = textBoxAdminToken.Text.Trim();
            if (token.Length == 0)
            {
                return;
            }

            Clipboard.SetText(token);
            MessageBox.Show(T("WebMonitor.Message.AdminTokenCopied"), "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Validates first so the PHP text is never built from empty tokens.
        /// </summary>
        private void buttonCopyPhpConfig_Click(object sender, EventArgs e)
        {
            WebMonitorConfig config = ReadConfig();
            string validationError = ValidateConfig(config, false);
            if (!String.IsNullOrEmpty(validationError))
            {
                MessageBox.Show(validationError, "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            Clipboard.SetText(WebMonitorTokenHelper.BuildPhpConfig(config));
            MessageBox.Show(T("WebMonitor.Message.PhpConfigCopied"), "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void buttonOpenWebFolder_Click(object sender, EventArgs e)
        {
            if (openWebFolderAction != null)
            {
                openWebFolderAction();
            }
        }

        /// <summary>
        /// buttonOk carries DialogResult.OK, so a click would close the form; setting None after a
        /// validation error keeps the dialog open.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            WebMonitorConfig config = ReadConfig();
            string validationError = ValidateConfig(config, true);
            if (!String.IsNullOrEmpty(validationError))
            {
                MessageBox.Show(validationError, "SST Web Monitor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                DialogResult = DialogResult.None;
                return;
            }

            ResultConfig = config;
        }

        /// <summary>
        /// Returns an empty string when valid, otherwise the translated message for the first
        /// missing field, in the order URL, API token, admin token, device id. With allowDisabled
        /// true, which only the OK path passes, a disabled config is accepted even when incomplete.
        /// Device name is never required.
        /// </summary>
        private string ValidateConfig(WebMonitorConfig config, bool allowDisabled)
        {
            if (allowDisabled && !config.Enabled)
            {
                return "";
            }

            if (String.IsNullOrWhiteSpace(config.ApiUrl))
            {
                return T("WebMonitor.Validation.ApiUrl");
            }
            if (String.IsNullOrWhiteSpace(config.ApiToken))
            {
                return T("WebMonitor.Validation.ApiToken");
            }
            if (String.IsNullOrWhiteSpace(config.AdminToken))
            {
                return T("WebMonitor.Validation.AdminToken");
            }
            if (String.IsNullOrWhiteSpace(config.DeviceId))
            {
                return T("WebMonitor.Validation.DeviceId");
            }

            return "";
        }

        /// <summary>
        /// Field-by-field copy. A property added to WebMonitorConfig must also be added here, in
        /// LoadConfig and in ReadConfig, or it falls back to its default on the round trip.
        /// </summary>
        private static WebMonitorConfig CloneConfig(WebMonitorConfig source)
        {
            WebMonitorConfig clone = new WebMonitorConfig();
            clone.Enabled = source.Enabled;
            clone.ApiUrl = source.ApiUrl;
            clone.ApiToken = source.ApiToken;
            clone.AdminToken = source.AdminToken;
            clone.DeviceId = source.DeviceId;
            clone.DeviceName = source.DeviceName;
            clone.SendRx = source.SendRx;
            clone.SendTx = source.SendTx;
            clone.SendSystem = source.SendSystem;
            clone.FlushIntervalMs = source.FlushIntervalMs;
            clone.HeartbeatIntervalSeconds = source.HeartbeatIntervalSeconds;
            clone.MaxBufferItems = source.MaxBufferItems;
            return clone;
        }
    }

    internal static class WebMonitorTokenHelper
    {
        /// <summary>
        /// 8-character prefix plus 32 hex digits from 16 bytes gives 40 characters; the admin
        /// token's 10-character prefix gives 42.
        /// </summary>
        public static string GenerateApiToken()
        {
            return "sst_api_" + GenerateHex(16);
        }

        public static string GenerateAdminToken()
        {
            return "sst_admin_" + GenerateHex(16);
        }

        /// <summary>
        /// Only the two tokens come from the config; every other constant is fixed text. Each line
        /// ends with Environment.NewLine.
        /// </summary>
        public static string BuildPhpConfig(WebMonitorConfig config)
        {
            var builder = new StringBuilder();
            builder.AppendLine("<?php");
            builder.AppendLine();
            builder.AppendLine("const API_TOKEN = '" + EscapePhp(config.ApiToken) + "';");
            builder.AppendLine("const ADMIN_TOKEN = '" + EscapePhp(config.AdminToken) + "';");
            builder.AppendLine("const ADMIN_EMAIL = 'admin@example.com';");
            builder.AppendLine("const EMAIL_FROM = 'sst-monitor@example.com';");
            builder.AppendLine("const DEVICE_OFFLINE_TIMEOUT = 60;");
            builder.AppendLine("const LOG_RETENTION_DAYS = 30;");
            builder.AppendLine("const DATABASE_PATH = __DIR__ . '/data/sst_monitor.sqlite';");
            builder.AppendLine("const MAX_LOG_ITEMS_PER_REQUEST = 500;");
            builder.AppendLine("const MAX_LOG_LENGTH = 20000;");
            return builder.ToString();
        }

        /// <summary>
        /// Uses the cryptographic generator. Each byte becomes two lowercase hex digits via "x2",
        /// e.g. 10 becomes "0a", so the output holds 2 × byteCount characters.
        /// </summary>
        private static string GenerateHex(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var builder = new StringBuilder(byteCount * 2);
            foreach (byte item in bytes)
            {
                builder.Append(item.ToString("x2"));
            }

            return builder.ToString();
        }

        private static string EscapePhp(string value)
        {
            // Null becomes empty. Backslashes are doubled before quotes are escaped; the reverse
            // order would double the backslash just added before each quote. For example, a'b
            // becomes a\'b, a safe single-quoted PHP literal.
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
