/*
 * Builds the plugin's ribbon tab in Russian or English and turns each button click into a run of
 * the matching command. Clicks go through RibbonCmdHandler: the handler first checks the license,
 * then stores a fresh one-time token via RibbonManager.SetPendingToken and passes the same token
 * into a LISP variable before calling the command. ConsumeToken hands out the stored token and
 * replaces it. TrialManager keeps the trial state as one encrypted text copied to three places:
 * the registry, a cache file and a key file. It reads all three back to decide whether the trial
 * is new, running or over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using Autodesk.AutoCAD.DatabaseServices;

namespace FundamentDims.Plugin
{
    /// <summary>
    /// Builds the "ФУНДАМЕНТЫ"/"FOUNDATIONS" tab and keeps the current pending command token; all
    /// state is static and shared by every caller.
    /// </summary>
    public static class RibbonManager
    {
        /// <summary>
        /// Fixed tab Id, used both to create the tab and to find an older copy of it to remove.
        /// </summary>
        private const string TabId = "FUNDAMENTDIMS_TAB";
        /// <summary>
        /// Language flag read by BuildTab; only CreateRibbon changes it, so BuildTabPublic reuses
        /// the last value passed there (Russian until then).
        /// </summary>
        private static bool _ru = true;

        internal static void SetPendingToken(string t) { _pendingToken = t; }
        // Потребляет токен и сразу заменяет новым.
        internal static string ConsumeToken()
        {
            // Returns the current token and at once installs a new random 16-character one, so a
            // second call never returns the same value as the first.
            string t = _pendingToken;
            _pendingToken = Guid.NewGuid().ToString("N").Substring(0, 16);
            return t;
        }
        /// <summary>
        /// Starts as a random 16-hex-character value (first half of a 32-character "N" GUID), so
        /// ConsumeToken has something to return even before any SetPendingToken.
        /// </summary>
        private static string _pendingToken = Guid.NewGuid().ToString("N").Substring(0, 16);

        /// <summary>
        /// Stores the language choice and rebuilds the tab on the global ribbon; does nothing while
        /// the ribbon is not yet created (null).
        /// </summary>
        public static void CreateRibbon(bool isRussian = true)
        {
            _ru = isRussian;
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            BuildTab(ribbon);
        }

        /// <summary>
        /// Lets callers that already hold a RibbonControl rebuild the tab with the language last
        /// set by CreateRibbon.
        /// </summary>
        public static void BuildTabPublic(RibbonControl ribbon) { BuildTab(ribbon); }

        private static void BuildTab(RibbonControl ribbon)
        {
            string title = _ru ? "ФУНДАМЕНТЫ" : "FOUNDATIONS";

            // Any existing tab with this Id or with either language's title is removed first, so
            // rebuilding or switching language never leaves two plugin tabs; removal is deferred
            // to a second loop because the Tabs collection cannot be changed while it is being
            // enumerated.
            var toRemove = new List<RibbonTab>();
            foreach (RibbonTab t in ribbon.Tabs)
                if (t.Id == TabId || t.Title == "ФУНДАМЕНТЫ" || t.Title == "FOUNDATIONS")
                    toRemove.Add(t);
            foreach (var t in toRemove) ribbon.Tabs.Remove(t);

            // Name and Title are both set to the localized title, which is what the removal check
            // above matches on later.
            var tab = new RibbonTab { Id = TabId, Title = title, Name = title };

            // Both branches use the same panel Ids and command names in the same order; only
            // titles, labels and tooltips differ, so a command behaves the same in either
            // language.
            if (_ru)
            {
                tab.Panels.Add(Panel("FD_P1", "Оформление ИС",
                    LargeButton("HF_FDIM_SETTINGS", "Параметры\nотклонений", "icon_settings", "Настройки исполнительной схемы. Параметры допусков, отображения стрелок, осей и построения разрезов."),
                    LargeButton("HF_FDIM", "Простановка\nдо ближайшей", "icon_fdim", "Комплексное построение исполнительной схемы. Автоматический расчёт и отрисовка факта: размеры, отклонения, оси и разрез — точка съёмки ищется среди ВСЕХ точек чертежа (обычные + COGO) в радиусе допуска."),
                    LargeButton("HF_FDIM_SELECTED", "Простановка\nдо выбранных", "icon_fdim", "То же построение, но точка съёмки для каждого угла ищется только СРЕДИ заранее выбранных вами точек (рамкой) — удобно, если в чертеже несколько кустов точек."),
                    LargeButton("HF_FDIM_DEV_MANUAL", "Стрелки\nвручную", "icon_setelev", "Расчёт плановых отклонений. Выберите рамкой контур (линии, круги-анкеры), затем поочерёдно указывайте проектное и фактическое положение каждой точки."),
                    LargeButton("HF_FDIM_DEV_AUTO", "Стрелки\nавто", "icon_setelev", "Быстрый расчёт отклонений. Построение стрелок для проекта и факта, выбранных совместно одной рамкой — ищется ближайшая точка среди выбранных по допуску."),
                    LargeButton("HF_FDIM_FIX_TOL", "Исправить\nв допуск", "icon_settings", "Правит уже проставленные факт. размеры, у которых отклонение вышло за допуск — подгоняет в допуск в ту же сторону, без выбора"),
                    LargeButton("HF_FDIM_FIX_HEIGHT", "Исправить\nвысоты", "icon_settings", "Правит высотные отклонения (стрелки), вышедшие за допуск. Выберите рамкой: с полилинией контура — доп. проверка перепада между углами, без неё — просто по допуску")));

                tab.Panels.Add(Panel("FD_P2", "Отметки",
                    LargeButton("HF_SETELEV", "Линии на\nотметку", "icon_setelev", "Поднятие на рельеф (Z). Присвоение объектам фактической отметки Z путём считывания ближайшего текста на чертеже.")));

                tab.Panels.Add(Panel("FD_P3", "Генерация факта",
                    LargeButton("HMARK_SETTINGS", "Параметры\nразброса", "icon_settings", "Настройка случайных погрешностей. Задание пределов и шага смещения для генерации фактического положения."),
                    LargeButton("HMARK_MODIFY", "Сгенерировать\n«факт»", "icon_fdim", "Имитация геодезической съёмки. Случайный сдвиг проектных объектов (или их копий) в пределах допусков.")));

                tab.Panels.Add(Panel("FD_P4", "Координаты",
                    LargeButton("pt-by-vertex", "Пикеты по\nвершинам", "icon_fdim", "Создание узлов по контуру. Расстановка точек в вершинах полилиний, очистка от дубликатов."),
                    LargeButton("HF_FDIM_IMPORT_SVAYNIK", "Импорт\nкоординат", "icon_settings", "Загрузка точек из файла. Импорт съёмочных пикетов (N Y X H) с отрисовкой и подписью номеров."),
                    LargeButton("HF_FDIM_EXPORT_SURVEY", "Экспорт\nкоординат", "icon_setelev", "Выгрузка точек в файл. Экспорт в текстовый формат (N Y X H), с фильтром по слою/цвету образца."),
                    LargeButton("frto", "Замена\nпримитивов", "icon_fdim", "Замена объектов чертежа. Массовая замена на целевой блок с сохранением высотной отметки Z.")));

                tab.Panels.Add(Panel("FD_P5", "Очистка",
                    LargeButton("HF_FDIM_CLEAR", "Удалить\nвсё", "icon_fdim", "Стирает все размеры, отклонения, разрезы и отметки этой панели с чертежа")));
            }
            else
            {
                tab.Panels.Add(Panel("FD_P1", "Dimensions & Deviations",
                    LargeButton("HF_FDIM_SETTINGS", "Settings", "icon_settings", "Dimension line offset, section height, elevation callouts, tolerances, arrow size — shared menu"),
                    LargeButton("HF_FDIM", "Placement to\nnearest point", "icon_fdim", "Contour dims, section, levels, survey-point fact dims — survey point for each corner is searched among ALL drawing points (regular + COGO) within tolerance"),
                    LargeButton("HF_FDIM_SELECTED", "Placement to\nselected points", "icon_fdim", "Same build, but the survey point for each corner is searched only among points you select first (window) — useful when the drawing has several clusters of points"),
                    LargeButton("HF_FDIM_DEV_MANUAL", "Deviations\nmanual", "icon_setelev", "Deviation arrows: select contour lines — survey points are collected automatically from the whole drawing, wall direction is auto-detected"),
                    LargeButton("HF_FDIM_DEV_AUTO", "Deviations\nauto", "icon_setelev", "Deviation arrows: window-select contour lines and survey points together — contour, direction and point matching are automatic"),
                    LargeButton("HF_FDIM_FIX_TOL", "Fix into\ntolerance", "icon_settings", "Fixes already-placed fact dimensions whose deviation exceeds tolerance — clamps into tolerance keeping the same direction, no selection needed"),
                    LargeButton("HF_FDIM_FIX_HEIGHT", "Fix height\ndeviations", "icon_settings", "Fixes height-deviation arrows whose value exceeds tolerance. Window-select: with the contour polyline included — also checks spread between corners; without it — clamps by tolerance only")));

                tab.Panels.Add(Panel("FD_P2", "Elevations",
                    LargeButton("HF_SETELEV", "Assign\nelevations", "icon_setelev", "Assign polyline elevation from nearest text. Select text and lines with a box.")));

                tab.Panels.Add(Panel("FD_P3", "Random Offset",
                    LargeButton("HMARK_SETTINGS", "Tolerances", "icon_settings", "Random line/point offset parameters"),
                    LargeButton("HMARK_MODIFY", "Random\noffset", "icon_fdim", "Randomly offsets selected objects (or their copies) within tolerance")));

                tab.Panels.Add(Panel("FD_P4", "Points",
                    LargeButton("pt-by-vertex", "Points from\npolylines", "icon_fdim", "Places points at vertices of selected polylines/lines, removes duplicates and old points at those spots"),
                    LargeButton("HF_FDIM_IMPORT_SVAYNIK", "Import from\nSVAYNIK", "icon_settings", "Import points from a SVAYNIK export file (N Y X H)"),
                    LargeButton("HF_FDIM_EXPORT_SURVEY", "Export\npoints", "icon_setelev", "Export all drawing points to a file (SVAYNIK format)"),
                    LargeButton("frto", "Replace\nprimitives", "icon_fdim", "Replaces selected objects with copies of a source object at the same points, keeping elevation (Z). Select target objects and Enter, then pick the source object.")));

                tab.Panels.Add(Panel("FD_P5", "Clear",
                    LargeButton("HF_FDIM_CLEAR", "Delete\nall", "icon_fdim", "Erases all dimensions, deviations, sections and marks created by this panel")));
            }

            // The finished tab is added last, after all panels are filled.
            ribbon.Tabs.Add(tab);
        }

        /// <summary>
        /// Wraps the buttons in a panel source whose Title and Name are the panel title; the
        /// buttons keep the order given.
        /// </summary>
        private static RibbonPanel Panel(string id, string title, params RibbonButton[] buttons)
        {
            var src = new RibbonPanelSource { Id = id, Title = title, Name = title };
            foreach (var b in buttons) src.Items.Add(b);
            return new RibbonPanel { Source = src };
        }

        /// <summary>
        /// The command name serves as Id, Name and the handler's command, so a button's Id is
        /// exactly what gets run on click; "\n" in the label breaks large-button text into two
        /// lines.
        /// </summary>
        private static RibbonButton LargeButton(string cmd, string label, string icon, string tip)
        {
            var btn = new RibbonButton
            {
                Id = cmd,
                Name = cmd,
                Text = label,
                ToolTip = tip,
                Size = RibbonItemSize.Large,
                ShowText = true,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new RibbonCmdHandler(cmd)
            };
            // Icon files are looked up as name + "_16.png" and "_32.png"; a missing or unreadable
            // resource leaves that image unset instead of failing the button.
            var small = LoadIcon(icon + "_16.png", 16);
            var large = LoadIcon(icon + "_32.png", 32);
            if (small != null) btn.Image = small;
            if (large != null) btn.LargeImage = large;
            return btn;
        }

        private static BitmapSource LoadIcon(string file, int targetSize)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("FundamentDims.Plugin.Resources." + file))
                {
                    if (stream == null) return null;

                    // The resource is copied into memory, and OnLoad decodes it fully during
                    // EndInit, so the bitmap no longer needs the resource stream once the using
                    // block closes it.
                    var memStream = new System.IO.MemoryStream();
                    stream.CopyTo(memStream);
                    memStream.Position = 0;

                    var raw = new BitmapImage();
                    raw.BeginInit();
                    raw.StreamSource = memStream;
                    raw.CacheOption = BitmapCacheOption.OnLoad;
                    raw.EndInit();
                    raw.Freeze();

                    // Pbgra32 keeps the PNG's transparency when the image is drawn into the new
                    // bitmap.
                    var scaled = new RenderTargetBitmap(targetSize, targetSize, 96, 96, PixelFormats.Pbgra32);
                    var visual = new DrawingVisual();
                    using (var ctx = visual.RenderOpen())
                        ctx.DrawImage(raw, new System.Windows.Rect(0, 0, targetSize, targetSize));
                    scaled.Render(visual);
                    // Both bitmaps are frozen so the ribbon can use them from any thread without
                    // further changes.
                    scaled.Freeze();
                    return scaled;
                }
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Command object for one ribbon button; always enabled, and it never raises CanExecuteChanged
    /// because that state never changes.
    /// </summary>
    internal class RibbonCmdHandler : ICommand
    {
        private readonly string _cmd;
        public RibbonCmdHandler(string cmd) { _cmd = cmd; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) => true;
        public void Execute(object p)
        {
            try
            {
                // Clicks with no active drawing are ignored.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Without a valid license, the activation command is sent instead of the requested
                // one.
                if (!LicenseChecker.IsValid)
                {
                    doc.SendStringToExecute("HF_FDIM_ACTIVATE ", true, false, false);
                    return;
                }

                // Одноразовый токен на этот запуск.
                string token = Guid.NewGuid().ToString("N").Substring(0, 16);
                // The same token is stored for ConsumeToken and put into the LISP global
                // *HF_FDIM_TOKEN*, and only then is c:<command> called inside one progn. The
                // trailing space submits the input, and the last three arguments activate the
                // document, leave inactive ones alone and suppress echo. Any exception is
                // swallowed, so a failed click does nothing.
                RibbonManager.SetPendingToken(token);
                doc.SendStringToExecute("(progn (setq *HF_FDIM_TOKEN* \"" + token + "\") (c:" + _cmd + ") (princ)) ", true, false, false);
            }
            catch { }
        }
    }

    // =====================================================================
    // TrialManager
    // =====================================================================
    internal static class TrialManager
    {
        /// <summary>
        /// Registry key under HKEY_CURRENT_USER that holds slot 0 as a binary value named by
        /// RegValue.
        /// </summary>
        private const string RegPath = @"Software\Classes\{79D12C31-FA63-480D-91C9-D0CC223E34B2}";
        private const string RegValue = "ComponentId";
        private const string CacheName = "fd_cache_sync.dat";
        /// <summary>
        /// Marker text written to every slot once the trial is over; a slot holding it makes
        /// CheckTrial return 0.
        /// </summary>
        private const string Burned = "BURNED|BURNED";

        private const bool TrialTestMode = false;
        /// <summary>
        /// Number of trial days used to compute the days left.
        /// </summary>
        private const int TrialDays = 30;

        // ---------------- key derivation ----------------
        private static byte[] DeriveKey()
        {
            // The key is the SHA-256 of the UTF-8 hardware ID, 32 bytes, so it changes whenever
            // LicenseChecker reports a different hardware ID.
            string hwid = LicenseChecker.GetHardwareID();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(hwid));
            }
        }

        private static string CachePath()
        {
            // Slot 1 file, placed directly in the user's InternetCache folder.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            return System.IO.Path.Combine(dir, CacheName);
        }

        private static string CryptoPath()
        {
            // Slot 2 file, under ApplicationData\Microsoft\Crypto\RSA\MachineFD; WriteLocation
            // creates the folder if needed.
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Crypto", "RSA", "MachineFD");
            return System.IO.Path.Combine(dir, "fd_machine.key");
        }

        // ---------------- read/write of one of 3 slots ----------------
        // 0=registry 1=cache 2=crypto.
        // Returns the full decrypted text, ex "BURNED|BURNED", or null.
        private static string ReadLocation(int loc, byte[] key)
        {
            try
            {
                byte[] data = null;
                // Any loc other than 0 or 1 reads the key file (slot 2).
                if (loc == 0)
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                    {
                        if (k == null) return null;
                        data = k.GetValue(RegValue) as byte[];
                    }
                }
                else if (loc == 1)
                {
                    string p = CachePath();
                    if (!System.IO.File.Exists(p)) return null;
                    data = System.IO.File.ReadAllBytes(p);
                }
                else
                {
                    string p = CryptoPath();
                    if (!System.IO.File.Exists(p)) return null;
                    data = System.IO.File.ReadAllBytes(p);
                }
                // Missing data, or data under 13 bytes, counts as an empty slot without being
                // decrypted.
                if (data == null || data.Length < 13) return null;

                byte[] plain = ChaCha20.Decrypt(data, key);
                if (plain == null) return null;
                string full = System.Text.Encoding.UTF8.GetString(plain);
                // A valid slot holds either the burn marker or "date|date"; anything else,
                // including text that fails to decrypt, is treated as absent.
                if (full == Burned) return full;
                string[] p2 = full.Split('|');
                if (p2.Length != 2) return null;
                DateTime d;
                // Both parts must parse as dates; d is used only for this check and the original
                // text is returned.
                if (!DateTime.TryParse(p2[0], out d) || !DateTime.TryParse(p2[1], out d)) return null;
                return full;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes one slot; every error is swallowed, so a slot can silently stay old or missing,
        /// and the next CheckTrial then counts fewer than three and returns 0.
        /// </summary>
        private static void WriteLocation(int loc, byte[] encrypted)
        {
            try
            {
                if (loc == 0)
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                    {
                        k.SetValue(RegValue, encrypted, Microsoft.Win32.RegistryValueKind.Binary);
                    }
                }
                else if (loc == 1)
                {
                    string p = CachePath();
                    System.IO.File.WriteAllBytes(p, encrypted);
                    // Slot 1 is marked Hidden and System after writing; a failure to set the
                    // attributes does not undo the write.
                    try { System.IO.File.SetAttributes(p, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System); } catch { }
                }
                else
                {
                    string p = CryptoPath();
                    string d = System.IO.Path.GetDirectoryName(p);
                    // Creates the slot 2 folder only when missing; if that fails, the write below
                    // throws and is swallowed by the outer catch.
                    if (!string.IsNullOrEmpty(d) && !System.IO.Directory.Exists(d))
                    {
                        try { System.IO.Directory.CreateDirectory(d); } catch { }
                    }
                    System.IO.File.WriteAllBytes(p, encrypted);
                }
            }
            catch { }
        }

        /// <summary>
        /// Encrypts the text once and writes the same bytes to all three slots in order 0, 1, 2.
        /// </summary>
        private static void WriteAll(string text, byte[] key)
        {
            byte[] enc = ChaCha20.Encrypt(System.Text.Encoding.UTF8.GetBytes(text), key);
            for (int i = 0; i < 3; i++) WriteLocation(i, enc);
        }

        /// <summary>
        /// Ends the trial for good by writing the burn marker to every slot.
        /// </summary>
        private static void BurnAll(byte[] key) { WriteAll(Burned, key); }

        // ---------------- CheckTrial ----------------
        // 0 = expired, -1 = first launch.
        public static int CheckTrial()
        {
            // Returns -1 when no slot reads back, 0 when the trial is over or the slots disagree
            // in number, else the days left (at least 1).
            byte[] key = DeriveKey();
            string[] slots = new string[3];
            int present = 0;
            // Each slot is read and checked on its own; present counts how many held a valid
            // value.
            for (int i = 0; i < 3; i++) { slots[i] = ReadLocation(i, key); if (slots[i] != null) present++; }

            // Nothing stored anywhere means the trial has never started.
            if (present == 0) return -1;

            // One burned slot is enough to end the trial, even if the others still hold dates.
            for (int i = 0; i < 3; i++) if (slots[i] == Burned) return 0;
            // Any mix of present and missing slots, such as two of three, counts as expired.
            if (present < 3) return 0;

            string localValue = null;
            // All three slots are present here, so this takes slot 0 (the registry); the other
            // slots' dates are not compared with it.
            for (int i = 0; i < 3; i++) if (slots[i] != null) { localValue = slots[i]; break; }
            if (localValue == null) return 0;
            string[] p = localValue.Split('|');
            if (p.Length != 2) return 0;
            DateTime activeDate, lastRecorded;
            if (!DateTime.TryParse(p[0], out activeDate) || !DateTime.TryParse(p[1], out lastRecorded)) return 0;

            // With the last recorded time at minute 60, a current time of minute 56 still passes
            // while minute 54 burns all slots.
            DateTime now = DateTime.Now;
            // clock rollback beyond 5 min = burn
            if (now < lastRecorded.AddMinutes(-5))
            {
                BurnAll(key);
                return 0;
            }

            // Uses the first part (start time); for example, 10.4 days elapsed gives (int)10.4 =
            // 10 and 30 − 10 = 20 days left. More than 30 days elapsed burns all slots.
            double diffDays = (now - activeDate).TotalDays;
            if (diffDays > 30)
            {
                BurnAll(key);
                return 0;
            }

            // On each valid check, the start time is kept and the last-seen time is set to now,
            // which moves forward the point the rollback test compares against.
            WriteAll(activeDate.ToString("O") + "|" + now.ToString("O"), key);
            // The result is never below 1, so at exactly 30.0 days (30 − 30 = 0) it still returns
            // 1 until the next check exceeds 30.
            int days = TrialDays - (int)diffDays;
            return days < 1 ? 1 : days;
        }

        // ---------------- StartTrial ----------------
        public static bool StartTrial()
        {
            try
            {
                // A trial starts only when CheckTrial reports that no slot exists; a running or
                // expired trial returns false, and any exception also returns false.
                if (CheckTrial() != -1) return false; // already active or burned -> no
                byte[] key = DeriveKey();
                DateTime now = DateTime.Now;
                // Start and last-seen times are both set to now, in round-trip "O" format, which
                // CheckTrial later parses back.
                WriteAll(now.ToString("O") + "|" + now.ToString("O"), key);
                return true;
            }
            catch { return false; }
        }
    }
}
