/*
 * Checks licensing from the outside. Activation must refuse malformed codes, codes for another
 * machine and codes signed by any key but the vendor's, whether given directly or found stored in
 * the registry. A started trial must send the licence flag to a new drawing on idle, unlock the
 * key function and let the ribbon run its command with a single-use token. A trial that ends must
 * be caught by the next check once a minute has passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FundamentDims.Plugin.Tests
{
    public class LicenceTests : HostTest
    {
        [Fact]
        public void ActivationRefusesCodesThatAreNotTheVendors()
        {
            string hwid = LicenseChecker.GetHardwareID();
            Assert.Equal("invalid", LicenseChecker.ActivateByCode("garbage"));
            Assert.Equal("invalid", LicenseChecker.ActivateByCode(hwid + "|2099-12-31\n"));
            // A well-formed code for another machine comes back as wrong_hwid despite its bogus
            // signature, so the hardware id is expected to be checked before the signature. The
            // two codes above fail as invalid.
            Assert.Equal("wrong_hwid", LicenseChecker.ActivateByCode("FD-00000000-00000000-0000|2099-12-31\nAAAA"));

            string payload = hwid + "|2099-12-31";
            string code;
            // This code is signed with a freshly made RSA key. Its format and hardware id are
            // right, so only the signature check can turn it down, and it must leave IsValid
            // false.
            using (var ownKey = new RSACryptoServiceProvider(2048))
                code = payload + "\r\n" + Convert.ToBase64String(
                    ownKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal("invalid", LicenseChecker.ActivateByCode(code));
            Assert.False(LicenseChecker.IsValid);

            // Stored straight in the registry, the same code must still fail the silent check, so
            // a stored licence is verified again rather than taken as it is.
            ActivationHelper.SaveLicenseToRegistry(code);
            Assert.False(ActivationHelper.CheckLicenseSilently());
        }

        [Fact]
        public void HardwareIdHasItsShapeAndStaysTheSame()
        {
            string hwid = LicenseChecker.GetHardwareID();
            // FD- followed by 8, 8 and 4 upper-case hex digits; both helpers must give the same
            // value on every call.
            Assert.Matches("^FD-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{4}$", hwid);
            Assert.Equal(hwid, LicenseChecker.GetHardwareID());
            Assert.Equal(hwid, ActivationHelper.GetHardwareID());
        }

        [Fact]
        public void TrialLicensesTheDrawingTheKeyAndTheRibbon()
        {
            Assert.True(TrialManager.StartTrial());
            new App().Initialize();
            Document doc = NewDrawing();
            Application.RaiseIdle();
            Assert.Contains("(setq *HF_FDIM_LIC* T)", Assert.Single(doc.Sent));

            var lisp = new LicenseMathCore();
            Assert.Equal(1.0, lisp.GetMathCoreKey(null));

            new RibbonCmdHandler("HF_FDIM").Execute(null);
            // The token is random, so it is first cut out of the second sent string and then
            // compared in full. It is set before (c:HF_FDIM) runs.
            string token = Regex.Match(doc.Sent[1], "\"([0-9a-f]{16})\"").Groups[1].Value;
            Assert.Equal("(progn (setq *HF_FDIM_TOKEN* \"" + token + "\") (c:HF_FDIM) (princ)) ", doc.Sent[1]);
            Assert.Equal(token, lisp.GetRibbonToken(null));
            // Each token is handed out only once; the next call returns a new one.
            Assert.NotEqual(token, lisp.GetRibbonToken(null));
        }

        [Fact]
        public void TrialThatRunsOutIsNoticedAtTheNextMinutesCheck()
        {
            Assert.True(TrialManager.StartTrial());
            new App().Initialize();
            Document doc = NewDrawing();
            // With the slot gone the trial has ended, yet the first idle still sends T because the
            // last check was just now. Moving that time two minutes back makes the next idle check
            // again, send nil and clear the key.
            File.Delete(CacheSlot);

            LastTrialCheck(DateTime.UtcNow);
            Application.RaiseIdle();
            Assert.Contains("(setq *HF_FDIM_LIC* T)", Assert.Single(doc.Sent));

            LastTrialCheck(DateTime.UtcNow.AddMinutes(-2));
            Application.RaiseIdle();
            Assert.Equal("(progn (setq *HF_FDIM_LIC* nil)(princ)) ", doc.Sent.Last());
            Assert.False(LicenseChecker.IsValid);
            Assert.Null(new LicenseMathCore().GetMathCoreKey(null));
        }

        /// <summary>Stands for the time of App's last trial check, so that a minute can pass at once.</summary>
        private static void LastTrialCheck(DateTime utc) =>
            typeof(App).GetField("_lastTrialCheck", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, utc);
    }
}
