/*
 * Converts between text or file bytes and Base64, and defines the certificate check that Wrapper
 * installs for its HTTPS requests. The Base64 helpers turn null, empty or missing input into an
 * empty string rather than throwing. Invalid Base64 passed to DecodeBase64 still throws.
 * CertPolicy accepts a server certificate only when the platform reported no problem and a fresh
 * chain build with online revocation checking succeeds.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.IO;

namespace QuickBase.Net
{
    public static class Utils
    {
        public static string EncodeToBase64(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
            byte[] toEncodeAsBytes = new byte[input.Length];
            // The text is taken as UTF-8 bytes before encoding, so "hi" becomes bytes 0x68 0x69
            // and then "aGk=".
            toEncodeAsBytes=System.Text.Encoding.UTF8.GetBytes(input);
            string encodedData = System.Convert.ToBase64String(toEncodeAsBytes);
            return encodedData;
        }

        public static string EncodeFileToBase64(string filePath)
        {
            // A path that does not exist gives an empty string with no exception. An existing file
            // is read whole into memory.
            if (!File.Exists(filePath))
                return string.Empty;
            byte[] data = File.ReadAllBytes(filePath);
            string encodedData = System.Convert.ToBase64String(data);
            return encodedData;
        }

        public static string DecodeBase64(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
            // Convert.FromBase64String throws FormatException on malformed input, and nothing here
            // catches it.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(input);
            string returnValue = System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }
    }

    #region Certificate Policy
    /// <summary>
    /// Once assigned to ServicePointManager.CertificatePolicy, its result decides whether each
    /// HTTPS request may proceed.
    /// </summary>
    class CertPolicy : System.Net.ICertificatePolicy
    {
        public bool CheckValidationResult(System.Net.ServicePoint srvPoint,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Net.WebRequest request, int certificateProblem)
        {
			ManagedCommon.Utils.Tracing.TraceMessage.Debug("Entering CheckValidationResult()");
			bool isValid = false;
            var chain = new System.Security.Cryptography.X509Certificates.X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.ExcludeRoot,
                    RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online,
                    UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                    VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.NoFlag
                }
            };

            // The && short-circuits, so the online revocation check runs only when
            // certificateProblem is 0.
            isValid = certificateProblem == 0 && chain.Build((System.Security.Cryptography.X509Certificates.X509Certificate2)certificate);

			ManagedCommon.Utils.Tracing.TraceMessage.Debug(string.Format("Certificate valid: {0}", isValid));
            return isValid;
        }

    }
    #endregion
}
