/*
 * Builds a settings window whose rows are data-bound to a State loaded with the form, and offers
 * two actions. One runs the svn command-line client to export the add-on into the game's AddOns
 * folder. The other posts the add-on's saved-variables files found under WTF to a configured URL.
 * Both read the proxy settings from the state and the password from its box, and write their
 * result or any exception message to the log box. In auto-update mode OnShown runs both actions in
 * turn and then closes, and closing saves the state.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace updater
{
    /// <summary>
    /// The main window: the settings, the check for updates and the upload of saved variables.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Build the window over the saved state.
        /// </summary>
        /// <param name="isautoupdate">True to check for updates, upload and close once shown</param>
        public Form1(bool isautoupdate)
        {
            // The flag is read only in OnShown, so the constructor just keeps it.
            _isautoupdate = isautoupdate;
            Text = "updater";
            ClientSize = new Size(460, 470);

            // Each Row call moves _top down 28 pixels, so the call order sets the layout top to
            // bottom, and the buttons and log below land after the last row.
            Row("WoW folder", _wowPath, "Text", "WoWPath");
            // Under Mono an enum DataSource shows no items, so the values are added one by one.
            ComboBox protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            protocol.Items.AddRange(new object[] { Protocol.SVN, Protocol.HTTP });
            Row("Protocol", protocol, "SelectedItem", "Protocol");
            // ComboBox has no SelectedItemChanged event, so the binding is told of each choice.
            protocol.SelectedIndexChanged += delegate { protocol.DataBindings[0].WriteValue(); };
            Row("Use HTTP proxy", new CheckBox(), "Checked", "UseProxy");
            Row("Proxy server", new TextBox(), "Text", "ProxyServer");
            Row("Proxy port", new NumericUpDown { Maximum = 65535 }, "Value", "ProxyPort");
            Row("Proxy authorization", new CheckBox(), "Checked", "ProxyAuthorization");
            Row("Login", new TextBox(), "Text", "ProxyLogin");
            // The password box gets no binding (null member), so its text reaches the state only
            // through SetProxyPassword when the window closes.
            _password.Text = _state.GetProxyPassword();
            Row("Password", _password, null, null);
            Row("Save password", new CheckBox(), "Checked", "ProxySavePassword");

            Button check = new Button { Text = "Check for updates", Location = new Point(150, _top), Width = 140 };
            check.Click += delegate { CheckForUpdates(); };
            Button upload = new Button { Text = "Upload", Location = new Point(300, _top), Width = 100 };
            upload.Click += delegate { Upload(); };
            _log.SetBounds(10, _top + 35, 440, 170);
            Controls.AddRange(new Control[] { check, upload, _log });
        }

        // Export the add-on from its repository into the AddOns folder, logging what svn prints.
        internal void CheckForUpdates()
        {
            try
            {
                string repository = ConfigurationManager.AppSettings["Repository"];
                // The folder is named after the last segment of the repository setting:
                // "host/repo/MyAddOn" gives WoWPath\Interface\AddOns\MyAddOn.
                string folder = Path.Combine(_state.WoWPath, "Interface", "AddOns", Path.GetFileName(repository));
                string args = string.Format("export --force --non-interactive \"{0}://{1}\" \"{2}\"",
                    _state.Protocol == Protocol.SVN ? "svn" : "http", repository, folder);
                // Proxy options are added only for HTTP with the proxy on, and credentials only
                // with authorization on; Upload, by contrast, uses the proxy whatever the
                // protocol.
                if (_state.Protocol == Protocol.HTTP && _state.UseProxy)
                {
                    args += ProxyOption("host", _state.ProxyServer) + ProxyOption("port", _state.ProxyPort.ToString());
                    if (_state.ProxyAuthorization)
                    {
                        args += ProxyOption("username", _state.ProxyLogin) + ProxyOption("password", _password.Text);
                    }
                }

                ProcessStartInfo info = new ProcessStartInfo("svn", args) { UseShellExecute = false, CreateNoWindow = true };
                info.RedirectStandardOutput = info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Both pipes are read at once, so that neither fills and stalls svn.
                    var errors = process.StandardError.ReadToEndAsync();
                    // Output is logged only after svn closes both streams, as all of standard
                    // output followed by all of the errors, not interleaved.
                    Log(process.StandardOutput.ReadToEnd() + errors.Result);
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // A failure, such as svn not being found, is logged and not rethrown, so
                // auto-update still goes on to Upload.
                Log(ex.Message);
            }
        }

        // Upload each of the add-on's saved-variables files that changed since its last upload.
        internal void Upload()
        {
            try
            {
                // For "host/repo/MyAddOn" this is "MyAddOn.lua", matched in every subfolder of
                // WTF.
                string name = Path.GetFileName(ConfigurationManager.AppSettings["Repository"]) + ".lua";
                using (WebClient client = new WebClient())
                {
                    if (_state.UseProxy)
                    {
                        client.Proxy = new WebProxy(_state.ProxyServer, _state.ProxyPort);
                        if (_state.ProxyAuthorization)
                        {
                            client.Proxy.Credentials = new NetworkCredential(_state.ProxyLogin, _password.Text);
                        }
                    }

                    // A missing WTF folder throws here, and the catch logs it.
                    foreach (string path in Directory.GetFiles(Path.Combine(_state.WoWPath, "WTF"), name, SearchOption.AllDirectories))
                    {
                        StateFileUpload upload = _state.GetFileUpload(path);
                        DateTime time = File.GetLastWriteTime(path);
                        // Time is updated only after UploadFile returns, so a failed send is
                        // retried next run; an exception also skips every file left in the loop.
                        if (time > upload.Time)
                        {
                            client.UploadFile(ConfigurationManager.AppSettings["UploadUrl"], path);
                            upload.Time = time;
                            Log("Uploaded " + path);
                        }
                        else
                        {
                            Log("Unchanged " + path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_state.FirstRun)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the World of Warcraft folder" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The binding passes the box's text on to WoWPath.
                        _wowPath.Text = dialog.SelectedPath;
                    }
                }
                // Cleared even when the dialog is cancelled, so the folder is asked for only once.
                _state.FirstRun = false;
            }

            // Runs after the folder prompt so a first auto-update uses the chosen folder; Close
            // leads to OnFormClosed, which saves the state.
            if (_isautoupdate)
            {
                CheckForUpdates();
                Upload();
                Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // When saving is off, null goes in place of the text.
            _state.SetProxyPassword(_state.ProxySavePassword ? _password.Text : null);
            _state.Save();
            base.OnFormClosed(e);
        }

        // Add a labelled control below the last one, bound to a property of the state.
        private void Row(string label, Control control, string property, string member)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, _top + 3), AutoSize = true });
            control.SetBounds(150, _top, 300, 20);
            Controls.Add(control);
            if (member != null)
            {
                // Every change is pushed at once, so closing the window keeps the last edit.
                control.DataBindings.Add(property, _state, member, true, DataSourceUpdateMode.OnPropertyChanged);
            }
            // _top is the y of the next row, starting at 10.
            _top += 28;
        }

        /// <summary>
        /// ("port", "8080") gives ` --config-option "servers:global:http-proxy-port=8080"`; the
        /// leading space lets it be appended to the argument string.
        /// </summary>
        private static string ProxyOption(string name, string value)
        {
            return " --config-option \"servers:global:http-proxy-" + name + "=" + value + "\"";
        }

        private void Log(string text)
        {
            _log.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// Initialised before the constructor body runs, so the bindings in Row already have the
        /// loaded state.
        /// </summary>
        private readonly State _state = State.Load();
        private readonly bool _isautoupdate;
        private readonly TextBox _wowPath = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private int _top = 10;
    }
}
