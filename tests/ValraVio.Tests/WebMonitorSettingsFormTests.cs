/*
 * Exercises the web monitor settings dialog by pressing its real buttons while a Windows Forms
 * message loop runs. Open builds the form with a fixed device-info provider and a text lookup that
 * records resource keys with no text. It shows the form and starts a timer that answers message
 * boxes and keeps their texts. Click presses a private button found by reflection, then pumps
 * events until enough message-box texts have been collected. The running message count in each
 * test therefore pins down how many boxes each button raised, and in what order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValraVio.Properties;
using Xunit;

namespace ValraVio.Tests
{
    public class WebMonitorSettingsFormTests
    {
        /// <summary>
        /// Texts of answered message boxes, in the order they appeared; Click waits on this count.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        /// <summary>
        /// Keys the form looked up that have no resource text; the first test requires this to stay
        /// empty.
        /// </summary>
        private readonly List<string> missingTexts = new List<string>();

        private WebMonitorSettingsForm Open(WebMonitorConfig config, Action openWebFolderAction = null)
        {
            // The lookup falls back to the key itself, so the form still shows a label while the
            // gap is recorded.
            WebMonitorSettingsForm form = new WebMonitorSettingsForm(config, () => new WebMonitorDeviceInfo { Hostname = "bench-pc" }, openWebFolderAction, key =>
            {
                string text = Resources.ResourceManager.GetString(key);
                if (text == null)
                {
                    missingTexts.Add(key);
                }
                return text ?? key;
            });
            form.Show();
            // Mono shows a message box as a form of its own: each is answered with its first button
            // (OK, or Yes) and its text kept.
            Timer answer = new Timer { Interval = 50 };
            // The tick runs on the UI thread, so boxes are answered only while events are pumped,
            // as in Click.
            answer.Tick += (sender, e) =>
            {
                // ToList takes a snapshot first, because clicking a button closes the box and
                // changes OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.GetType().Name == "MessageBoxForm" && open.Visible).ToList())
                {
                    messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Controls.OfType<Button>().First().PerformClick();
                }
            };
            answer.Start();
            // Disposing the timer with the form stops it ticking once a test's using block ends.
            form.Disposed += (sender, e) => answer.Dispose();
            return form;
        }

        private static T Field<T>(Form form, string name)
        {
            // A wrong field name makes GetField return null, and the call then throws instead of
            // returning a default.
            return (T)typeof(WebMonitorSettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private void Click(Form form, string button, int expectedMessages)
        {
            Field<Button>(form, button).PerformClick();
            // With expectedMessages at 0 the condition already holds, so only the click's own
            // events are processed.
            TestServer.WaitUntil(() =>
            {
                Application.DoEvents();
                return messages.Count >= expectedMessages;
            });
        }

        [Fact]
        public void LoadsClampedValuesAndOkReturnsATrimmedCopy()
        {
            // Out-of-range values are loaded on purpose: flush interval 100 becomes 250, heartbeat
            // 99999 becomes 3600, and a buffer of 0 becomes 10.
            WebMonitorConfig stored = new WebMonitorConfig { Enabled = true, ApiUrl = " http://example.test/api.php ", ApiToken = " sst_api_1 ", AdminToken = "sst_admin_1", DeviceId = " dev-1 ", FlushIntervalMs = 100, HeartbeatIntervalSeconds = 99999, MaxBufferItems = 0 };
            using (WebMonitorSettingsForm form = Open(stored))
            {
                Assert.Empty(missingTexts);
                Click(form, "buttonOk", 0);

                Assert.Equal(DialogResult.OK, form.DialogResult);
                WebMonitorConfig result = form.ResultConfig;
                Assert.NotSame(stored, result);
                Assert.Equal(new object[] { "http://example.test/api.php", "sst_api_1", "dev-1", 250, 3600, 10 },
                    new object[] { result.ApiUrl, result.ApiToken, result.DeviceId, result.FlushIntervalMs, result.HeartbeatIntervalSeconds, result.MaxBufferItems });
                // The stored config keeps its untrimmed, unclamped values, so clamping and
                // trimming touch only the returned copy.
                Assert.Equal(new object[] { " sst_api_1 ", 100, 0 }, new object[] { stored.ApiToken, stored.FlushIntervalMs, stored.MaxBufferItems });
            }
        }

        [Fact]
        public void OkWithAMissingApiTokenKeepsTheDialogOpen()
        {
            // The admin token and device id are set, so the API token is the only missing value.
            using (WebMonitorSettingsForm form = Open(new WebMonitorConfig { Enabled = true, AdminToken = "sst_admin_1", DeviceId = "dev-1" }))
            {
                Click(form, "buttonOk", 1);

                Assert.Equal(Resources.ResourceManager.GetString("WebMonitor.Validation.ApiToken"), Assert.Single(messages));
                // A failed validation leaves DialogResult at None, so the form stays open.
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void TokenButtonsGenerateCopyAndBuildThePhpConfig()
        {
            bool webFolderOpened = false;
            using (WebMonitorSettingsForm form = Open(new WebMonitorConfig { ApiUrl = "http://example.test/api.php", DeviceId = "dev-1" }, () => webFolderOpened = true))
            {
                Click(form, "buttonGenerateTokens", 1);
                string apiToken = Field<TextBox>(form, "textBoxApiToken").Text;
                string adminToken = Field<TextBox>(form, "textBoxAdminToken").Text;
                Assert.Matches("^sst_api_[0-9a-f]{32}$", apiToken);
                Assert.Matches("^sst_admin_[0-9a-f]{32}$", adminToken);

                Click(form, "buttonCopyApiToken", 2);
                Assert.Equal(apiToken, Clipboard.GetText());
                Click(form, "buttonCopyAdminToken", 3);
                Assert.Equal(adminToken, Clipboard.GetText());
                // With a whitespace-only token, copying raises no message (the count stays 3) and
                // the clipboard keeps the admin token.
                Field<TextBox>(form, "textBoxApiToken").Text = "  ";
                Click(form, "buttonCopyApiToken", 3);
                Assert.Equal(adminToken, Clipboard.GetText());

                // The quote and backslash must be escaped inside the PHP single-quoted literal.
                Field<TextBox>(form, "textBoxApiToken").Text = @"a'b\c";
                Click(form, "buttonCopyPhpConfig", 4);
                Assert.Contains(@"const API_TOKEN = 'a\'b\\c';", Clipboard.GetText());
                Assert.Contains("const ADMIN_TOKEN = '" + adminToken + "';", Clipboard.GetText());

                // Opening the web folder runs the supplied action and raises no message box.
                Click(form, "buttonOpenWebFolder", 4);
                Assert.True(webFolderOpened);
                Assert.Equal(4, messages.Count);
            }
        }

        [Fact]
        public void TestButtonPostsTheTestLogAndReportsSuccess()
        {
            using (TestServer server = new TestServer())
            using (WebMonitorSettingsForm form = Open(server.Config()))
            {
                Click(form, "buttonTest", 1);

                Assert.Equal("Testovací zpráva byla odeslána.", Assert.Single(messages));
                // The test log is read back from the server under device "dev-1" by its "data"
                // entry.
                Assert.Equal("SST Web Monitor test", (string)Assert.Single(server.Server.Logs["dev-1"])["data"]);
            }
        }
    }
}
