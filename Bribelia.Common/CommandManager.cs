/*
 * Manages one device's connection to a JSON web service through a single HttpClient bound to the
 * configured server URL, which every command runs on. Registering obtains a serial number and an
 * authentication key, and logging in sends them to open a session kept in the handler's cookies.
 * Credentials are stored encrypted for the current Windows user and reloaded at construction only
 * when they were saved for the same server URL. The TLS callback records the root certificate hash
 * of each handshake it checks, registration pins that hash, and later chains with a different root
 * are refused. The usual order is register once, then authenticate, then execute commands;
 * ResetSession clears the cookies and the authenticated flag.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
    public class CommandManager
    {
        private WebRequestHandler handler;
        private HttpClient httpClient;
        private string serialNumer;
        private string authenticationKey;
        /// <summary>
        /// Hash of the root certificate from the most recent chain checked by
        /// ValidateServerCertificate.
        /// </summary>
        private string certificate;
        /// <summary>
        /// Pinned root hash; when null or empty there is no pin, so any chain without policy errors
        /// is accepted.
        /// </summary>
        private string trustedCertificate;
        /// <summary>
        /// Set only by a successful login and cleared by ResetSession; it is never saved to disk.
        /// </summary>
        private bool authenticated;

        /// <summary>
        /// Shape of the device/register reply; both members are required, so a reply missing either
        /// one fails deserialization.
        /// </summary>
        [DataContract]
        private class RegisterResult
        {
            [DataMember(Name = "serialNumber", IsRequired = true)]
            public string SerialNumber
            {
                get;
                set;
            }

            [DataMember(Name = "authenticationKey", IsRequired = true)]
            public string AuthenticationKey
            {
                get;
                set;
            }
        }

        [DataContract]
        private class LoginResult
        {
            [DataMember(Name = "success", IsRequired = true)]
            public bool Success
            {
                get;
                set;
            }

            [DataMember(Name = "reason")]
            public string Reason
            {
                get;
                set;
            }

            /// <summary>
            /// Passed with Reason into LoginErrorException when Success is false.
            /// </summary>
            [DataMember(Name = "unknownDevice")]
            public bool UnknownDevice
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Form written encrypted to credentials.dat; ServerUrl ties the saved identity to one
        /// server, so a different configured server ignores it.
        /// </summary>
        [DataContract]
        private class Credentials
        {
            [DataMember(Name = "serialNumber", IsRequired = true)]
            public string SerialNumber
            {
                get;
                set;
            }

            [DataMember(Name = "authenticationKey", IsRequired = true)]
            public string AuthenticationKey
            {
                get;
                set;
            }

            [DataMember(Name = "serverUrl", IsRequired = true)]
            public string ServerUrl
            {
                get;
                set;
            }

            [DataMember(Name = "trustedCertificate")]
            public string TrustedCertificate
            {
                get;
                set;
            }
        }

        public CommandManager()
        {
            handler = new WebRequestHandler();
            // Redirects are not followed, so a 3xx response reaches the command unchanged.
            handler.AllowAutoRedirect = false;
            handler.ServerCertificateValidationCallback = ValidateServerCertificate;
            httpClient = new HttpClient(handler);
            httpClient.BaseAddress = new Uri(Properties.Settings.Default.ServerUrl);
            // There is no client-side timeout: a request ends only on a response, an error or the
            // caller's cancellation token.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;

            // Runs after BaseAddress is set because LoadCredentials compares the stored URL with
            // it.
            LoadCredentials();
        }

        public static bool IsConfigured
        {
            // The constructor builds a Uri from this setting, so an empty value would make it
            // throw.
            get { return !string.IsNullOrEmpty(Properties.Settings.Default.ServerUrl); }
        }

        public bool IsRegistered
        {
            // Serial number comes from registration or from a credentials file saved for the same
            // server.
            get { return !string.IsNullOrEmpty(serialNumer); }
        }

        public bool IsAuthenticated
        {
            get { return authenticated; }
        }

        public string SerialNumber
        {
            get { return serialNumer; }
        }

        public async Task RegisterDeviceAsync(CancellationToken cancellationToken)
        {
            using (var command = new JsonCommand<RegisterResult>(HttpMethod.Post, "device/register"))
            {
                var result = await ExecuteWithResultAsync(command, cancellationToken);

                serialNumer = result.SerialNumber;
                authenticationKey = result.AuthenticationKey;
                // Pins the root hash most recently recorded by ValidateServerCertificate, so later
                // connections must present the same root.
                trustedCertificate = certificate;

                // A failed request throws before any field changes, so credentials reach disk only
                // after both values arrive.
                SaveCredentials();
            }
        }

        public async Task AuthenticateDeviceAsync(CancellationToken cancellationToken)
        {
            var parameters = new NameValueCollection();
            parameters.Add("serialNumber", serialNumer);
            parameters.Add("authenticationKey", authenticationKey);
            var version = BaseApplication.Version;
            var productVersion = string.Format("{0} {1}.{2}.{3}", BaseApplication.ApplicationName, version.Major, version.Minor, version.Build);
            parameters.Add("version", productVersion);

            using (var command = new JsonCommand<LoginResult>(HttpMethod.Post, "device/login", parameters))
            {
                var result = await ExecuteWithResultAsync(command, cancellationToken);

                if (result.Success)
                {
                    authenticated = true;
                }
                else
                {
                    // A rejected login leaves authenticated unchanged and passes on the server's
                    // reason.
                    throw new LoginErrorException(result.Reason, result.UnknownDevice);
                }
            }
        }

        public async Task LogoutAsync(CancellationToken cancellationToken)
        {
            // Only the request is sent; the local cookies and the authenticated flag stay as they
            // are until ResetSession.
            using (var command = new Command(HttpMethod.Post, "device/logout"))
            {
                await ExecuteAsync(command, cancellationToken);
            }
        }

        public async Task CheckSessionAsync(CancellationToken cancellationToken)
        {
            // Carries no result; the caller learns the session state only from the outcome of the
            // call.
            using (var command = new Command(HttpMethod.Get, "device/noop"))
            {
                await ExecuteAsync(command, cancellationToken);
            }
        }

        public void ResetSession()
        {
            // Only cookies for the base address are expired, and marking them Expired makes the
            // container leave them out of later requests.
            var cookies = handler.CookieContainer.GetCookies(httpClient.BaseAddress);
            foreach (Cookie cookie in cookies)
            {
                cookie.Expired = true;
            }

            authenticated = false;
        }

        public Task ExecuteAsync(Command command, CancellationToken cancellationToken)
        {
            // Both executors pass the shared client, so every command uses the same cookies,
            // redirect setting and certificate check.
            return command.ExecuteAsync(httpClient, cancellationToken);
        }

        public Task<TResult> ExecuteWithResultAsync<TResult>(ICommandWithResult<TResult> command, CancellationToken cancellationToken)
        {
            return command.ExecuteWithResultAsync(httpClient, cancellationToken);
        }

        private void LoadCredentials()
        {
            Credentials credentials;
            try
            {
                var path = BaseApplication.GetDataPath("credentials.dat");

                // With no file the device stays unregistered and all fields stay null.
                if (!File.Exists(path))
                    return;

                var cipherData = File.ReadAllBytes(path);
                // Decryption needs the same Windows user and the entry assembly's public key as
                // entropy, matching SaveCredentials.
                var data = ProtectedData.Unprotect(cipherData, BaseApplication.GetPublicKey(), DataProtectionScope.CurrentUser);
                var ms = new MemoryStream(data);
                var serializer = new DataContractJsonSerializer(typeof(Credentials));
                credentials = (Credentials)serializer.ReadObject(ms);
            }
            catch {
                // Any read, decryption or parse failure is treated like a missing file.
                return;
            }

            // Both sides use BaseAddress.ToString(), so a URL written by SaveCredentials matches
            // as long as the setting is unchanged.
            if (credentials.ServerUrl == httpClient.BaseAddress.ToString())
            {
                serialNumer = credentials.SerialNumber;
                authenticationKey = credentials.AuthenticationKey;
                trustedCertificate = credentials.TrustedCertificate;
            }
        }

        private void SaveCredentials()
        {
            var credentials = new Credentials {
                SerialNumber = serialNumer,
                AuthenticationKey = authenticationKey,
                ServerUrl = httpClient.BaseAddress.ToString(),
                TrustedCertificate = trustedCertificate
            };
            var ms = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(Credentials));
            serializer.WriteObject(ms, credentials);
            var data = ProtectedData.Protect(ms.ToArray(), BaseApplication.GetPublicKey(), DataProtectionScope.CurrentUser);
            // Passing true creates the company and application folder on the first save.
            var path = BaseApplication.GetDataPath("credentials.dat", true);

            File.WriteAllBytes(path, data);
        }

        private bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Normal chain and host validation must pass first; the pin can only narrow what it
            // accepts.
            if (sslPolicyErrors != SslPolicyErrors.None)
                return false;

            // Verify if we trust the server certificate
            this.certificate = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.GetCertHashString();
            // With no pin yet any valid chain passes; with a pin, a different root is refused.
            if (!string.IsNullOrEmpty(trustedCertificate) && this.certificate != trustedCertificate)
                return false;

            return true;
        }
    }
}
