using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace FundamentDims.Plugin
{
    /// <summary>
    /// Licence state of this session: unlicensed, a running trial, or a full licence from an
    /// activation code signed by the vendor for this machine's hardware ID.
    /// </summary>
    internal static class LicenseChecker
    {
        private const string TrialUrl = "https://vendor.example/api/trial";

        /// <summary>
        /// The vendor's RSA-2048 public key. Activation codes are signed with its private half,
        /// which only the vendor holds.
        /// </summary>
        private const string VendorPublicKey =
            "<RSAKeyValue><Modulus>pIwG0i1boZfU9OmS4GVE/hOQO1zW9k/0oj5uTOsbNiM2KCdKKqUOO8m9Yy4ylBTYxTLaAVNHKZQu7pSCjMU5h+D9++yvPQRooG/fwN3YLLBHpZ7CYQfB5OZrec3gR3Auc5KYHyJ4nrEgxtURso5w52MllQVKLWNPBDt2k95hb3hq6kMa523raX1L+cxsYzmYTwfTTZKgHbv7VhkAdGL/2Ka2x4uNqDoLaKHJqvuaOJPgn27LjdBGVvSzBfxM7IzKE8RIW37D7PLU+Bn9CPYLDRWNMN05HDytpyI7a1UtPS676QIACAyIIpD9IxPY4zX0kv18G7W7QI1ETuxADMsfPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static string _hardwareId;

        public static bool IsValid { get; private set; }
        public static bool IsTrial { get; private set; }
        public static int DaysLeft { get; private set; }

        public static string HWID => GetHardwareID();
        public static string Serial => GetHardwareID();

        public static void Initialize()
        {
            GetHardwareID();
            ClearTrialState();
        }

        public static void SetTrialState(int daysLeft)
        {
            IsValid = true;
            IsTrial = true;
            DaysLeft = daysLeft;
        }

        public static void ClearTrialState()
        {
            IsValid = false;
            IsTrial = false;
            DaysLeft = 0;
        }

        /// <summary>
        /// "FD-" and three groups of upper-case hex, 8, 8 and 4 long, from the SHA-256 of the
        /// processor id, the base-board serial number and the machine name.
        /// </summary>
        public static string GetHardwareID()
        {
            if (_hardwareId != null) return _hardwareId;
            string source = ReadWmi("Win32_Processor", "ProcessorId") + "|" +
                            ReadWmi("Win32_BaseBoard", "SerialNumber") + "|" + Environment.MachineName;
            string hex;
            using (var sha = SHA256.Create())
                hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
            _hardwareId = "FD-" + hex.Substring(0, 8) + "-" + hex.Substring(8, 8) + "-" + hex.Substring(16, 4);
            return _hardwareId;
        }

        /// <summary>The first value of the property, or "" where WMI has none or throws.</summary>
        private static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                    foreach (ManagementBaseObject obj in searcher.Get())
                        return (obj[property] ?? "").ToString().Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The code is two lines: "&lt;hardware ID&gt;|&lt;expiry yyyy-MM-dd&gt;" and the Base64
        /// RSA signature (PKCS#1 v1.5, SHA-256) of the first line. Returns "ok", "wrong_hwid" or
        /// "invalid".
        /// </summary>
        public static string ActivateByCode(string code)
        {
            try
            {
                string[] lines = (code ?? "").Trim().Split('\n');
                if (lines.Length != 2) return "invalid";
                string payload = lines[0].Trim();
                string[] fields = payload.Split('|');
                if (fields.Length != 2) return "invalid";
                if (fields[0] != GetHardwareID()) return "wrong_hwid";

                DateTime expiry = DateTime.ParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                byte[] signature = Convert.FromBase64String(lines[1].Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(VendorPublicKey);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return "invalid";
                }
                if (expiry < DateTime.Today) return "invalid";

                IsValid = true;
                IsTrial = false;
                DaysLeft = (expiry - DateTime.Today).Days;
                return "ok";
            }
            catch { return "invalid"; }
        }

        /// <summary>
        /// Asks the activation server for a trial and returns its one-word reply, or
        /// "no_connection" when it can't be reached or answers with an error.
        /// </summary>
        public static string RequestTrial(bool trial30)
        {
            try
            {
                string url = TrialUrl + "?s=" + Uri.EscapeDataString(Serial) + "&trial30=" + (trial30 ? "1" : "0");
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 15000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd().Trim();
            }
            catch { return "no_connection"; }
        }

        /// <summary>Tells the server that this machine's trial has started; nothing waits for the reply.</summary>
        public static void RegisterTrialInBackground()
        {
            Task.Run(() => RequestTrial(trial30: true));
        }
    }
}
