/*
 * Stores and rechecks a licence code in the current user's registry under the host's per-user
 * product key, and exposes a command that opens the licence window. CheckLicenseSilently reads
 * back the code that SaveLicenseToRegistry wrote and passes it to LicenseChecker.ActivateByCode,
 * so a saved code is reused on later loads.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace FundamentDims.Plugin
{
    public static class ActivationHelper
    {
        /// <summary>
        /// Recomputed on each access from the running host's per-user product key; reading and
        /// writing both use this same path.
        /// </summary>
        private static string RegPath =>
            HostApplicationServices.Current.UserRegistryProductRootKey
            + @"\Applications\FundamentDims";

        public static string GetHardwareID() => LicenseChecker.GetHardwareID();

        /// <summary>
        /// Opens the licence window: trial offer, trial status, expired trial, buying and entering
        /// a code. The ribbon sends this command while the add-in is unlicensed.
        /// </summary>
        [CommandMethod("HF_FDIM_ACTIVATE")]
        public static void ShowLicenseWindow()
        {
            new LicenseWindow().ShowDialog();
        }

        /// <summary>
        /// Returns true only when a stored code exists and ActivateByCode answers exactly "ok". A
        /// missing key, an empty value or any exception gives false.
        /// </summary>
        public static bool CheckLicenseSilently()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                if (key == null) return false;
                string code = key.GetValue("LicenseKey") as string;
                if (string.IsNullOrEmpty(code)) return false;
                return LicenseChecker.ActivateByCode(code) == "ok";
            }
            catch { return false; }
        }

        /// <summary>
        /// Creates the key if it is absent and overwrites any earlier code. Failures are swallowed,
        /// so the caller gets no signal that nothing was saved.
        /// </summary>
        public static void SaveLicenseToRegistry(string twoLineCode)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                if (key != null)
                    key.SetValue("LicenseKey", twoLineCode, RegistryValueKind.String);
            }
            catch { }
        }
    }
}
