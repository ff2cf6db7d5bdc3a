/*
 * Holds one client's login and password and turns them into a WS-Security UsernameToken header.
 * SetCredentials only stores the two strings. Generate draws a new 16-byte nonce on every call, so
 * two headers made for the same instant still differ, and only a digest of the password is sent.
 */
using System;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Onvif
{
    internal class Token
    {
        /// <summary>
        /// Kept out of debugger variable windows. Both fields default to empty, so calling Generate
        /// before SetCredentials sends an empty Username and digests an empty password.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string login = "";

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string password = "";


        public void SetCredentials(string login, string password)
        {
            this.login    = login;
            this.password = password;
        }


        /// <summary>
        /// Returns a WS-Security header with a UsernameToken whose digest is
        /// Base64(SHA-1(nonce + Created + password)). dateTime is written as it is given: the
        /// caller has already moved it onto the camera's UTC clock.
        /// </summary>
        public string Generate(DateTime dateTime)
        {
            byte[] nonce = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            // The invariant culture keeps ':' and '-' fixed whatever the thread culture is. 'Z' is
            // written literally and DateTime.Kind is never checked. The result is always 20
            // characters, and the same text goes into both the digest and the Created element.
            string created = dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            byte[] createdAndPassword = Encoding.UTF8.GetBytes(created + password);

            // The digest covers the raw nonce bytes, not their Base64 text. With the password
            // "secret" the input is 16 + 20 + 6 = 42 bytes, and SHA-1 turns it into 20 bytes, or
            // 28 Base64 characters.
            byte[] digestInput = new byte[nonce.Length + createdAndPassword.Length];
            Buffer.BlockCopy(nonce, 0, digestInput, 0, nonce.Length);
            Buffer.BlockCopy(createdAndPassword, 0, digestInput, nonce.Length, createdAndPassword.Length);

            string digest;
            using (SHA1 sha1 = SHA1.Create())
            {
                digest = Convert.ToBase64String(sha1.ComputeHash(digestInput));
            }

            return "<Security xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">" +
                   "<UsernameToken>" +
                   "<Username>" + SecurityElement.Escape(login) + "</Username>" +
                   "<Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">" + digest + "</Password>" +
                   "<Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">" + Convert.ToBase64String(nonce) + "</Nonce>" +
                   "<Created xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">" + created + "</Created>" +
                   "</UsernameToken>" +
                   "</Security>";
        }
    }
}
