using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace updater
{
    /// <summary>
    /// Representation of our application state.
    /// </summary>
    public class State
    {
        /// <summary>
        /// List of files that we have uploaded.
        /// </summary>
        public List<StateFileUpload> FileUploads
        {
            get { return _fileUploads; }
            set { _fileUploads = value; }
        }

        /// <summary>
        /// The protocol we want to use to check for updates.
        /// </summary>
        [DefaultValue(Protocol.SVN)]
        public Protocol Protocol { get; set; }

        /// <summary>
        /// Whether or not we should use our HTTP proxy.
        /// </summary>
        [DefaultValue(false)]
        public bool UseProxy { get; set; }

        /// <summary>
        /// Address of HTTP proxy to use.
        /// </summary>
        public string ProxyServer { get; set; }

        /// <summary>
        /// Port of HTTP proxy.
        /// </summary>
        [DefaultValue(8080)]
        public int ProxyPort
        {
            get { return _proxyPort; }
            set { _proxyPort = value; }
        }

        /// <summary>
        /// True if we should use the HTTP proxy authentication.
        /// </summary>
        [DefaultValue(false)]
        public bool ProxyAuthorization { get; set; }

        /// <summary>
        /// Login to use for HTTP proxy authentication
        /// </summary>
        public string ProxyLogin { get; set; }

        /// <summary>
        /// Encrypted password (using Windows Data Protection API) for HTTP proxy authentication.
        /// </summary>
        public byte[] ProxyPassword { get; set; }

        /// <summary>
        /// Decrypt and return the proxy password.
        /// </summary>
        /// <returns>Proxy password</returns>
        public string GetProxyPassword()
        {
            // A null array means no password is stored, so null is returned without trying to
            // decrypt.
            if (ProxyPassword == null)
            {
                return null;
            }
                
            byte[] bytes;
            try
            {
                // The entropy bytes and scope must match those in SetProxyPassword. Data protected
                // on another machine, or altered, fails to decrypt and yields null.
                bytes = ProtectedData.Unprotect(ProxyPassword, new byte[] { 1, 2, 3 }, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
            
            return Encoding.UTF8.GetString(bytes);  
        }

        /// <summary>
        /// Encrypt and store the proxy password.
        /// </summary>
        /// <param name="password">Proxy password</param>
        public void SetProxyPassword(string password)
        {
            if (password == null)
            {
                ProxyPassword = null;
                return;
            }
 
            // CurrentUser scope ties the stored bytes to this user and machine, so other accounts
            // and a state file copied elsewhere cannot recover the password.
            ProxyPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), new byte[] { 1, 2, 3 }, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Whether the user wants the proxy password to be saved.
        /// </summary>
        [DefaultValue(false)]
        public bool ProxySavePassword { get; set; }

        /// <summary>
        /// Path to WoW installation directory.
        /// </summary>
        public string WoWPath { get; set; }

        /// <summary>
        /// If we are the first time running the Updater. The first-run window will be shown.
        /// </summary>
        [DefaultValue(true)]
        public bool FirstRun
        {
            get { return _firstRun; }
            set { _firstRun = value; }
        }

        /// <summary>
        /// Attempt to load a state from disk. 
        /// </summary>
        /// <returns>State object</returns>
        public static State Load()
        {
            if (File.Exists(STATE_FILE))
            {
                try
                {
                    using (FileStream stream = new FileStream(STATE_FILE, FileMode.Open, FileAccess.Read))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(State));
                        // XmlSerializer reports malformed XML as InvalidOperationException. Only
                        // that is caught, so a damaged file falls back to defaults while I/O
                        // errors propagate.
                        return (State)serializer.Deserialize(stream);
                    }
                }
                catch (InvalidOperationException)
                {
                }

            }

            // A missing or unreadable file gives a fresh state with FirstRun true and port 8080.
            return new State();
        }

        /// <summary>
        /// Save the state to disk.
        /// </summary>
        public void Save()
        {
            // Create truncates any existing file. The relative file name resolves against the
            // current working directory.
            using (FileStream stream = new FileStream(STATE_FILE, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(State));
                serializer.Serialize(stream, this);
            }
        }

        public StateFileUpload GetFileUpload(string name)
        {
            // Names match by exact, case-sensitive comparison. If names repeat, the first entry
            // wins.
            foreach (StateFileUpload upload in _fileUploads)
            {
                if (upload.Name == name)
                {
                    return upload;
                }
            }

            // Not found, so create a new upload object and return that
            StateFileUpload newUpload = new StateFileUpload();
            newUpload.Name = name;

            // The new entry keeps Time at DateTime.MinValue and reaches disk only on the next
            // Save.
            _fileUploads.Add(newUpload);
            return newUpload;
        }

        private const string STATE_FILE = "state.xml";

        private List<StateFileUpload> _fileUploads = new List<StateFileUpload>();
        /// <summary>
        /// These initial values must equal the DefaultValue attributes. XmlSerializer omits a
        /// property that equals its default, so on load the field value is what comes back.
        /// </summary>
        private int _proxyPort = 8080;
        private bool _firstRun = true;
    }

    public class StateFileUpload
    {
        public string Name { get; set; }
        public DateTime Time { get; set; }
    }
}
