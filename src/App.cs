/*
 * Starts the add-in inside AutoCAD. On load it finds its own folder and settles the licence state,
 * trying a stored code first and then the trial. It then adds that folder to the trusted paths,
 * builds the ribbon in the host's language and hooks the Idle event. The Idle handler finishes the
 * ribbon once the ribbon control exists and rechecks a running trial at most once a minute. For
 * each drawing not yet seen, it sends a LISP expression that sets the licence flag and loads the
 * bundle's LISP files. Shared state lives in static fields, so it is per process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

[assembly: ExtensionApplication(typeof(FundamentDims.Plugin.App))]

namespace FundamentDims.Plugin
{
    public class App : IExtensionApplication
    {
        /// <summary>
        /// Folder holding this assembly; the LISP paths and the trusted-path entry are built from
        /// it. It is empty when the location has no directory.
        /// </summary>
        private static string _bundleDir;
        /// <summary>
        /// Hash codes of drawing databases that have already been sent the load script; entries are
        /// never removed.
        /// </summary>
        private static readonly HashSet<int> _loadedDocs = new HashSet<int>();
        private static bool _ribbonBuilt = false;
        /// <summary>
        /// Starts at MinValue, so the first Idle call during a trial runs the check at once.
        /// </summary>
        private static DateTime _lastTrialCheck = DateTime.MinValue;

        public void Initialize()
        {
            try
            {
                _bundleDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

                LicenseChecker.Initialize();

                // A stored code is tried only when Initialize left no valid licence. Its outcome
                // is read back through IsValid, not through the return value.
                if (!LicenseChecker.IsValid)
                    ActivationHelper.CheckLicenseSilently();

                if (!LicenseChecker.IsValid)
                {
                    // A positive value means days remain and switches on the trial state.
                    // Background registration runs for any value except -1, including zero.
                    int daysLeft = TrialManager.CheckTrial();
                    if (daysLeft > 0)
                        LicenseChecker.SetTrialState(daysLeft);
                    if (daysLeft != -1)
                        LicenseChecker.RegisterTrialInBackground();
                }

                EnsureTrustedPath();

                bool isRu;
                try
                {
                    // A LOCALE starting with "RU" selects Russian ribbon text. If reading it
                    // throws, the UI culture's two-letter code decides instead.
                    var locale = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("LOCALE") as string ?? "";
                    isRu = locale.StartsWith("RU", StringComparison.OrdinalIgnoreCase);
                }
                catch { isRu = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"; }

                RibbonManager.CreateRibbon(isRu);

                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            }
            catch (Exception ex)
            {
                // Nested try, so a failure while reporting the error cannot escape Initialize.
                try {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n[ФУНДАМЕНТЫ] Ошибка инициализации: " + ex.Message + "\n");
                } catch { }
            }
        }

        public void Terminate() { }

        private static void EnsureTrustedPath()
        {
            try
            {
                if (string.IsNullOrEmpty(_bundleDir)) return;
                string current = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TRUSTEDPATHS") as string ?? "";
                // This is a case-insensitive substring match, so the folder counts as present if
                // its text appears anywhere in the list.
                if (current.IndexOf(_bundleDir, StringComparison.OrdinalIgnoreCase) >= 0) return;
                // A separator is added only when the list is non-empty and does not already end in
                // one; for example "C:\A" becomes "C:\A;" plus the folder.
                string sep = current.Length > 0 && !current.EndsWith(";") ? ";" : "";
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TRUSTEDPATHS", current + sep + _bundleDir);
            }
            catch { }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            if (!_ribbonBuilt)
            {
                try
                {
                    // The ribbon can be null early in startup. Building is then retried on every
                    // Idle until it exists, and an exception also leaves the flag false, so it
                    // retries.
                    var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                    if (ribbon != null)
                    {
                        RibbonManager.BuildTabPublic(ribbon);
                        _ribbonBuilt = true;
                    }
                }
                catch { }
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (LicenseChecker.IsTrial)
            {
                var now = DateTime.UtcNow;
                // Throttles the trial recheck to one per elapsed minute of UTC time.
                if ((now - _lastTrialCheck).TotalMinutes >= 1.0)
                {
                    _lastTrialCheck = now;
                    bool wasValid = LicenseChecker.IsValid;
                    int daysLeft = TrialManager.CheckTrial();
                    if (daysLeft > 0)
                        LicenseChecker.SetTrialState(daysLeft);
                    else
                        LicenseChecker.ClearTrialState();

                    // Only a change from valid to invalid clears the LISP flag, and it does so in
                    // every open document. LISP commands then see the expiry without a reload.
                    if (wasValid && !LicenseChecker.IsValid)
                    {
                        try
                        {
                            foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                                d.SendStringToExecute("(progn (setq *HF_FDIM_LIC* nil)(princ)) ", false, false, false);
                        }
                        catch { }
                    }
                }
            }

            int docId;
            // The database's hash code identifies the drawing. If reading it throws, the drawing
            // is skipped on this Idle call and retried on the next.
            try { docId = doc.Database.GetHashCode(); }
            catch { return; }

            if (_loadedDocs.Contains(docId)) return;
            _loadedDocs.Add(docId);

            try
            {
                // Backslashes become forward slashes so the paths can sit inside LISP strings
                // without escaping.
                string lspPath     = Path.Combine(_bundleDir, "HF_FDIM.lsp").Replace('\\', '/');
                string lspSetELPath= Path.Combine(_bundleDir, "HF_SetElev.lsp").Replace('\\', '/');
                string lspHMARK    = Path.Combine(_bundleDir, "HMARK_MODIFY.lsp").Replace('\\', '/');
                string lspPtByVert = Path.Combine(_bundleDir, "pt-by-vertex.lsp").Replace('\\', '/');
                string lspIO       = Path.Combine(_bundleDir, "HF_FDIM_Import_Export.lsp").Replace('\\', '/');
                string lspDev      = Path.Combine(_bundleDir, "HF_FDIM_Deviations.lsp").Replace('\\', '/');
                string lspFrTo     = Path.Combine(_bundleDir, "frto.lsp").Replace('\\', '/');
                string licFlag     = LicenseChecker.IsValid ? "T" : "nil";

                // Saves CMDECHO and NOMUTT and silences the command line. It loads each file only
                // if its C: command is not already defined, then restores both variables. The
                // licence flag is T or nil, taken from the state when this drawing is first seen.
                string code =
                    $"(progn" +
                    $"  (vl-load-com)" +
                    $"  (setq *HF_FDIM_LIC* {licFlag})" +
                    $"  (setq *_fd_ce* (getvar \"CMDECHO\") *_fd_nm* (getvar \"NOMUTT\"))" +
                    $"  (setvar \"CMDECHO\" 0) (setvar \"NOMUTT\" 1)" +
                    
                    $"  (if (not (member \"C:HF_FDIM\" (atoms-family 1)))" +
                    $"    (load \"{lspPath}\"))" +
                    
                    $"  (if (not (member \"C:HF_SETELEV\" (atoms-family 1)))" +
                    $"    (load \"{lspSetELPath}\"))" +
                    
                    $"  (if (not (member \"C:HMARK_MODIFY\" (atoms-family 1)))" +
                    $"    (load \"{lspHMARK}\"))" +
                    
                    $"  (if (not (member \"C:PT-BY-VERTEX\" (atoms-family 1)))" +
                    $"    (load \"{lspPtByVert}\"))" +

                    $"  (if (not (member \"C:HF_FDIM_EXPORT_SURVEY\" (atoms-family 1)))" +
                    $"    (load \"{lspIO}\"))" +

                    $"  (if (not (member \"C:HF_FDIM_DEV_MANUAL\" (atoms-family 1)))" +
                    $"    (load \"{lspDev}\"))" +

                    $"  (if (not (member \"C:FRTO\" (atoms-family 1)))" +
                    $"    (load \"{lspFrTo}\"))" +

                    $"  (setvar \"NOMUTT\" *_fd_nm*) (setvar \"CMDECHO\" *_fd_ce*)" +
                    $"  (princ)) ";

                // Queued into the document's command stream rather than run immediately; the
                // document is not activated and the string is not echoed.
                doc.SendStringToExecute(code, false, false, false);
            }
            catch { }
        }
    }
}
