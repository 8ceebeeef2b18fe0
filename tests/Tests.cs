/*
 * Runs State and Form1 end to end against real processes: a local svnserve over a fresh
 * repository, a Python upload stub, and an in-test TCP listener acting as a proxy that asks for a
 * login. Each Form1 test saves a State through Window, which marks the first run done, then opens
 * a window that reads it. Reloading with State.Load after closing a form shows what was persisted.
 * Fields are found by the label text just before them, so the tests rely on each control following
 * its label.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using updater;
using Xunit;

// Every test uses state.xml in the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class StateTests
    {
        [Fact]
        public void DamagedFileLoadsAsDefaults()
        {
            // The XML is cut off mid-element, so FirstRun reading true shows the whole state fell
            // back to defaults instead of keeping the partly read false.
            File.WriteAllText("state.xml", "<State><FirstRun>false</Fir");
            Assert.True(State.Load().FirstRun);
        }

        [Fact]
        public void PasswordThatCannotBeDecryptedReadsAsNull()
        {
            // Three arbitrary bytes are not valid protected data, so the getter must absorb the
            // decryption failure and give null.
            Assert.Null(new State { ProxyPassword = new byte[] { 1, 2, 3 } }.GetProxyPassword());
        }
    }

    // Every test gets, where App.config points, svnserve of a repository holding addon/addon.toc and the upload stub.
    public class Form1Tests : IDisposable
    {
        public Form1Tests()
        {
            string repository = Folder(), toc = Folder() + "/addon.toc";
            File.WriteAllText(toc, "## Title: addon");
            // Waiting on each tool keeps the repository created and filled before svnserve starts
            // serving it.
            Process.Start("svnadmin", "create " + repository).WaitForExit();
            Process.Start("svn", "import -q -m import " + toc + " file://" + repository + "/addon/addon.toc").WaitForExit();
            // With no port given, svnserve serves on the standard svn port on loopback;
            // --foreground keeps it as the started process, so Dispose can kill it.
            _svnserve = Process.Start("svnserve", "-d --foreground --listen-host 127.0.0.1 -r " + repository);
            _stub = Process.Start("python3", "../../../../stubs/upload-server.py " + Path.GetDirectoryName(_received));
            // Both listen well within this.
            Thread.Sleep(2000);
        }

        public void Dispose()
        {
            // Waiting after the kills frees the ports and files before the next test, which runs
            // only after this one ends.
            _svnserve.Kill();
            _stub.Kill();
            _svnserve.WaitForExit();
            _stub.WaitForExit();
        }

        [Fact]
        public void SettingsComeBackAndUnsavedPasswordIsDropped()
        {
            Form1 form = Window(new State());
            Field<TextBox>(form, "WoW folder").Text = "/wow";
            Field<ComboBox>(form, "Protocol").SelectedItem = Protocol.HTTP;
            Field<NumericUpDown>(form, "Proxy port").Value = 3128;
            Field<TextBox>(form, "Password").Text = "secret";
            Field<CheckBox>(form, "Save password").Checked = true;
            form.Close();
            // Only this account can read it.
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(State.Load().ProxyPassword, new byte[] { 1, 2, 3 }, DataProtectionScope.LocalMachine));

            form = Window(State.Load());
            Assert.Equal("/wow", Field<TextBox>(form, "WoW folder").Text);
            Assert.Equal(Protocol.HTTP, Field<ComboBox>(form, "Protocol").SelectedItem);
            Assert.Equal(3128, Field<NumericUpDown>(form, "Proxy port").Value);
            Assert.Equal("secret", Field<TextBox>(form, "Password").Text);
            // Unchecking and closing must remove the stored password from state.xml.
            Field<CheckBox>(form, "Save password").Checked = false;
            form.Close();
            Assert.Null(State.Load().ProxyPassword);
        }

        [Fact]
        public void CheckForUpdatesOverHttpSendsProxyLoginAndLogsErrors()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint for ProxyPort.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Form1 form = Window(new State { WoWPath = Folder(), Protocol = Protocol.HTTP, UseProxy = true, ProxyServer = "127.0.0.1",
                ProxyPort = ((IPEndPoint)listener.LocalEndpoint).Port, ProxyAuthorization = true, ProxyLogin = "bob" });
            Field<TextBox>(form, "Password").Text = "secret";

            // The proxy asks for Basic authorization until svn sends it, then stops.
            string authorization = "";
            Thread proxy = new Thread(() =>
            {
                // A request without the header makes Groups[1].Value "", so the loop accepts
                // another connection.
                while (authorization == "")
                {
                    using (Socket client = listener.AcceptSocket())
                    {
                        byte[] request = new byte[65536];
                        // Only the first Receive is read, so the request header must arrive in it.
                        string text = Encoding.ASCII.GetString(request, 0, client.Receive(request));
                        authorization = Regex.Match(text, "Proxy-Authorization: (.*)\r").Groups[1].Value;
                        // The reply is 407 even once the header arrives, so svn never gets through
                        // and must report an error.
                        client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n" +
                            "Proxy-Authenticate: Basic realm=\"proxy\"\r\nConnection: close\r\n\r\n"));
                    }
                }
                listener.Stop();
            }) { IsBackground = true };
            proxy.Start();
            form.CheckForUpdates();

            // svn has ended, so all it sent has arrived.
            Assert.True(proxy.Join(5000));
            // Basic credentials are base64 of login:password, so "bob:secret" must arrive as
            // "Basic Ym9iOnNlY3JldA==".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("bob:secret")), authorization);
            // The log is taken to be the form's last control; "svn: E" opens svn's numbered error
            // messages.
            Assert.Contains("svn: E", form.Controls[form.Controls.Count - 1].Text);
        }

        [Fact]
        public void UploadSendsChangedFilesOnce()
        {
            string wow = Folder();
            Form1 form = Window(new State { WoWPath = wow });
            // The new WoW folder has no WTF folder yet, so the logged message is expected to name
            // it.
            form.Upload();
            Assert.Contains("WTF", form.Controls[form.Controls.Count - 1].Text);

            string file = SavedVariables(wow);
            form.Upload();
            Assert.True(File.Exists(_received));
            File.Delete(_received);
            form.Close();

            // A new window over the saved state must still remember the upload and skip the
            // unchanged file.
            form = Window(State.Load());
            form.Upload();
            Assert.False(File.Exists(_received));
            // Moving the write time a minute ahead marks the file as changed, so it is sent again.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            form.Upload();
            Assert.True(File.Exists(_received));
        }

        [Fact]
        public void AutomaticUpdateExportsOverSvnUploadsAndCloses()
        {
            string wow = Folder();
            string file = SavedVariables(wow);
            new State { WoWPath = wow, FirstRun = false }.Save();
            // Application.Run returns only when the form closes itself, so the test would hang if
            // the automatic run did not finish.
            Application.Run(new Form1(true));
            Assert.True(File.Exists(wow + "/Interface/AddOns/addon/addon.toc"));
            // The stored time must equal the file's write time, which is how later runs judge it
            // unchanged.
            Assert.Equal(File.GetLastWriteTime(file), State.Load().GetFileUpload(file).Time);
        }

        private static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        // Save the state as after the first run, and show a window over it.
        private static Form1 Window(State state)
        {
            state.FirstRun = false;
            state.Save();
            Form1 form = new Form1(false);
            form.Show();
            return form;
        }

        // The control that stands after its label.
        private static T Field<T>(Form form, string label)
        {
            Control[] controls = form.Controls.Cast<Control>().ToArray();
            // The cast through object lets any control type be asked for; a label that is not
            // found gives index -1 and so the first control.
            return (T)(object)controls[Array.FindIndex(controls, c => c.Text == label) + 1];
        }

        private static string SavedVariables(string wow)
        {
            string file = Directory.CreateDirectory(wow + "/WTF/Account/A/SavedVariables").FullName + "/addon.lua";
            File.WriteAllText(file, "Addon = {}");
            return file;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder for the stub's
        /// upload.
        /// </summary>
        private readonly string _received = Folder() + "/addon.lua";
        private readonly Process _svnserve, _stub;
    }
}
