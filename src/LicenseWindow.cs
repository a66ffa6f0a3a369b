/*
 * Builds the plugin's license-status dialog and the modal activation dialog it opens.
 * LicenseWindow reads the static LicenseChecker state once, at construction, and builds one of
 * three layouts: active (trial or full), first launch with a trial offer, or expired. Its buttons
 * open ActivationWindow through ShowDialog, then re-read LicenseChecker.IsValid to decide whether
 * to close. ActivationWindow shows the machine serial and takes a pasted code, which it passes to
 * LicenseChecker.ActivateByCode; on success it stores the code through ActivationHelper and closes
 * with DialogResult true. A full license also starts a one-second DispatcherTimer that closes the
 * status dialog after six ticks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FundamentDims.Plugin
{
    /// <summary>
    /// Startup dialog: shows trial/license status.
    /// Trial/Expired -> opens the payment page with the serial. Full license -> auto-closes.
    /// </summary>
    internal class LicenseWindow : Window
    {
        /// <summary>
        /// Base of the payment page address; OpenPayment appends the escaped serial after the
        /// trailing parameter, so the page receives it as that parameter's value.
        /// </summary>
        private const string PaymentBase = "https://vendor.example/buy?product=fdim&s=";
        /// <summary>
        /// Both the trial offer and the expired layout format this with "{0:0}", which drops the
        /// fraction, so 2900m renders as 2900.
        /// </summary>
        private static readonly decimal PriceRub = 2900m;

        /// <summary>
        /// Stays null unless StartCountdown ran, which happens only for a full, non-trial license;
        /// handlers test it for null before stopping it.
        /// </summary>
        private DispatcherTimer _timer;
        private TextBlock      _timerLabel;
        /// <summary>
        /// Seconds left before auto-close; the label starts at this value and each tick lowers it
        /// by one.
        /// </summary>
        private int            _countdown = 6;

        /// <summary>
        /// The countdown starts only after BuildContent, because the tick handler writes to
        /// _timerLabel, which BuildContent creates. SizeToContent.Height keeps the width at 320
        /// while the height follows whichever layout was built.
        /// </summary>
        public LicenseWindow()
        {
            Title                 = LicenseChecker.IsValid ? "Фундаменты — лицензия" : "Фундаменты";
            Width                 = 320;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost               = true;
            ShowInTaskbar         = false;
            SizeToContent         = SizeToContent.Height;
            Background            = new SolidColorBrush(Color.FromRgb(240, 240, 240));

            Content = BuildContent();

            // Only auto-close for a full license (not trial)
            if (LicenseChecker.IsValid && !LicenseChecker.IsTrial)
                StartCountdown();
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------
        private UIElement BuildContent()
        {
            // The layout is picked once from LicenseChecker.IsValid and is never rebuilt; handlers
            // that see a new license state respond by closing the window.
            var stack  = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            if (LicenseChecker.IsValid)
                BuildActiveBlock(stack);
            else
                BuildExpiredBlock(stack);

            return stack;
        }

        // --- Active: trial or full license ---
        private void BuildActiveBlock(Panel root)
        {
            // DaysLeft is read once, so the figure shown does not change while the window is open.
            int days = LicenseChecker.DaysLeft;
            string typeLabel = LicenseChecker.IsTrial ? "Пробная версия" : "Лицензия активна";

            // Status header
            root.Children.Add(Center(typeLabel, 13, bold: true));
            root.Children.Add(Center("ФУНДАМЕНТЫ", 14, bold: true));
            root.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) });

            // Days left
            Color daysColor = days > 10 ? Color.FromRgb(0, 128, 0)
                            : days > 3  ? Color.FromRgb(180, 120, 0)
                            : Color.FromRgb(200, 0, 0);
            // The day count is green above 10, amber from 4 to 10 and red at 3 or fewer, and
            // Plural picks the noun form; for days = 3 the text uses "дня" in red, for 5 "дней" in
            // amber, for 11 "дней" in green.
            root.Children.Add(Center(string.Format("Осталось {0} {1}",
                days, Plural(days, "день", "дня", "дней")), 12, bold: false, color: daysColor));
            root.Children.Add(new Border { Height = 8 });

            if (LicenseChecker.IsTrial)
            {
                // Trial: activation code button
                var activateBtn = new Button
                {
                    Content         = "Ввести код активации",
                    Height          = 30,
                    Margin          = new Thickness(0, 0, 0, 8),
                    Background      = new SolidColorBrush(Color.FromRgb(220, 235, 250)),
                    FontSize        = 12,
                    FontWeight      = FontWeights.SemiBold
                };
                // ShowDialog blocks until the activation dialog closes, so IsValid is checked only
                // after the user has finished there; the status window closes only if a license is
                // now valid and otherwise stays open on its old layout.
                activateBtn.Click += (s, e) =>
                {
                    // Stops any running countdown first, because DispatcherTimer ticks keep firing
                    // during the modal dialog and could otherwise close this window behind it.
                    if (_timer != null) _timer.Stop();
                    new ActivationWindow().ShowDialog();
                    if (LicenseChecker.IsValid) Close();
                };
                root.Children.Add(activateBtn);
            }

            // Timer + OK (+ Buy when trial)
            var bottomRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 4, 0, 0) };
            // Shows the countdown in seconds; for a trial it keeps its first value, because only
            // StartCountdown updates it.
            _timerLabel   = new TextBlock
            {
                Text = string.Format("{0}с", _countdown),
                Foreground        = Brushes.Gray,
                FontSize          = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(_timerLabel, Dock.Left);
            bottomRow.Children.Add(_timerLabel);

            // With LastChildFill false no child stretches, and right-docked children stack inward
            // in the order added, so OK sits at the far right and Buy, when present, sits to its
            // left. As the default button, OK also answers Enter.
            var okBtn = Btn("OK", isDefault: true);
            okBtn.Click += (s, e) => Close();
            DockPanel.SetDock(okBtn, Dock.Right);
            bottomRow.Children.Add(okBtn);

            // Buy appears only for a trial; a full license gets just the label and OK.
            if (LicenseChecker.IsTrial)
            {
                var buyBtn = Btn("Купить");
                // Opens the payment page without closing this window.
                buyBtn.Click += (s, e) => { OpenPayment(); };
                DockPanel.SetDock(buyBtn, Dock.Right);
                bottomRow.Children.Add(buyBtn);
            }

            root.Children.Add(bottomRow);
        }

        // --- Expired / Not activated ---
        private void BuildExpiredBlock(Panel root)
        {
            // A CheckTrial result of -1 selects the first-launch layout with the trial offer; any
            // other value falls through to the expired layout.
            bool neverUsed = TrialManager.CheckTrial() == -1;

            if (neverUsed)
            {
                // ---- first launch: offer trial activation ----
                root.Children.Add(Center("ФУНДАМЕНТЫ", 14, bold: true));
                root.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) });
                root.Children.Add(Center("30 дней бесплатно", 12, bold: false,
                    color: Color.FromRgb(0, 140, 0)));
                root.Children.Add(Center(
                    string.Format("Далее — {0:0} ₽/год", PriceRub),
                    11, bold: false, color: Color.FromRgb(100, 100, 100)));
                root.Children.Add(new Border { Height = 10 });

                // Trial activation button
                var trialBtn = new Button
                {
                    Content         = "Активировать пробный период",
                    Height          = 32,
                    Margin          = new Thickness(0, 0, 0, 10),
                    Background      = new SolidColorBrush(Color.FromRgb(200, 230, 200)),
                    FontSize        = 12,
                    FontWeight      = FontWeights.SemiBold
                };
                // The trial is granted in a fixed order. The server request must return "ok"
                // before the local trial is started, and the in-memory state and the drawing's
                // Lisp flag are set only after TrialManager.StartTrial succeeds. If StartTrial
                // returns false, the handler does nothing more and the window stays open.
                trialBtn.Click += (s, e) =>
                {
                    // Any result other than "already_used" and "ok", including null, is reported
                    // as a failure to reach the activation server, and nothing is changed locally.
                    string rt = LicenseChecker.RequestTrial(trial30: false);
                    if (rt == "already_used")
                    {
                        MessageBox.Show(
                            "Пробный период на этом компьютере уже использовался\n" +
                            "(в том числе под другой учётной записью Windows).\n" +
                            "Для продолжения работы приобретите лицензию.",
                            "Фундаменты", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    if (rt != "ok")
                    {
                        MessageBox.Show(
                            "Не удалось связаться с сервером активации (vendor.example).\n" +
                            "Проверьте подключение к интернету и повторите попытку через минуту.",
                            "Фундаменты",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    bool ok = TrialManager.StartTrial();
                    if (ok)
                    {
                        // Sets LicenseChecker's trial state to 30 days right after the local trial
                        // has been recorded.
                        LicenseChecker.SetTrialState(30);
                        try
                        {
                            // Sends the active drawing a Lisp expression that sets the global
                            // *HF_FDIM_LIC* to T; the trailing space submits it at the command
                            // line. With no open drawing nothing is sent. Any exception from
                            // AutoCAD is swallowed, so the success message still appears.
                            var trialDoc = Autodesk.AutoCAD.ApplicationServices
                                .Core.Application.DocumentManager.MdiActiveDocument;
                            if (trialDoc != null)
                                trialDoc.SendStringToExecute(
                                    "(progn (setq *HF_FDIM_LIC* T)(princ)) ", false, false, false);
                        }
                        catch { }
                        MessageBox.Show("Пробный период (30 дней) активирован!\nПриятной работы.",
                            "Фундаменты", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Closing here ends the dialog only after a granted trial; both failure
                        // branches return and leave it open for another try.
                        Close();
                    }
                };
                root.Children.Add(trialBtn);

                // Secondary actions
                var trialRow = new StackPanel
                {
                    Orientation         = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var actBtn = Btn("Ввести код");
                // Same pattern as in the active layout: wait for the modal activation dialog, then
                // close only if a license is now valid.
                actBtn.Click += (s, e) =>
                {
                    new ActivationWindow().ShowDialog();
                    if (LicenseChecker.IsValid) Close();
                };
                var trialCancelBtn = Btn("Отмена");
                trialCancelBtn.Click += (s, e) => Close();
                trialRow.Children.Add(actBtn);
                trialRow.Children.Add(new Border { Width = 6 });
                trialRow.Children.Add(trialCancelBtn);
                root.Children.Add(trialRow);
                // Returning here keeps the expired layout from being appended below the trial
                // offer.
                return;
            }

            // ---- trial used / expired ----
            root.Children.Add(Center("Пробный период истёк", 13, bold: true));
            // The expired layout shows a fixed zero-day line and does not read DaysLeft.
            root.Children.Add(Center("ФУНДАМЕНТЫ", 14, bold: true));
            root.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) });
            root.Children.Add(Center("Осталось 0 дней", 12, bold: false,
                color: Color.FromRgb(200, 0, 0)));
            // Same price format as the trial offer, with no fractional digits.
            root.Children.Add(Center(
                string.Format("{0:0} ₽/год", PriceRub),
                12, bold: true,
                color: Color.FromRgb(0, 90, 0)));
            root.Children.Add(new Border { Height = 10 });

            var row = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var buyBtn = Btn("Купить");
            // Opens the payment page first and then the activation dialog, and closes the status
            // window afterwards whatever the activation result was.
            buyBtn.Click += (s, e) =>
            {
                OpenPayment();
                new ActivationWindow().ShowDialog();
                Close();
            };

            var activateBtn = Btn("Ввести код");
            activateBtn.Click += (s, e) =>
            {
                new ActivationWindow().ShowDialog();
                if (LicenseChecker.IsValid) Close();
            };

            var cancelBtn = Btn("Отмена");
            cancelBtn.Click += (s, e) => Close();

            row.Children.Add(buyBtn);
            row.Children.Add(new Border { Width = 6 });
            row.Children.Add(activateBtn);
            row.Children.Add(new Border { Width = 6 });
            row.Children.Add(cancelBtn);
            root.Children.Add(row);
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static TextBlock Center(string text, int size, bool bold,
            Color? color = null)
        {
            // Builds a centered text line; a null color means black, and bold maps to SemiBold
            // rather than Bold.
            return new TextBlock
            {
                Text                = text,
                FontSize            = size,
                FontWeight          = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground          = new SolidColorBrush(color ?? Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// All small buttons share a fixed 80 by 26 size; only the one marked isDefault answers
        /// Enter.
        /// </summary>
        private static Button Btn(string text, bool isDefault = false)
        {
            return new Button
            {
                Content   = text,
                Width     = 80,
                Height    = 26,
                IsDefault = isDefault,
                Margin    = new Thickness(2, 0, 2, 0)
            };
        }

        /// <summary>
        /// Escapes the serial so characters such as &amp; or spaces cannot break the query string,
        /// then hands the address to Process.Start. Any exception is swallowed, so the user sees
        /// nothing when the page cannot open.
        /// </summary>
        private void OpenPayment()
        {
            try
            {
                string url = PaymentBase + Uri.EscapeDataString(LicenseChecker.Serial);
                System.Diagnostics.Process.Start(url);
            }
            catch { }
        }

        /// <summary>
        /// Each tick lowers _countdown and refreshes the label. Starting from 6, the label shows 5,
        /// 4, 3, 2, 1, 0, and the sixth tick, about six seconds in, stops the timer and closes the
        /// window. Stopping first means no later tick runs against the closed window.
        /// </summary>
        private void StartCountdown()
        {
            _timer          = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick    += (s, e) =>
            {
                _countdown--;
                if (_timerLabel != null) _timerLabel.Text = string.Format("{0}с", _countdown);
                if (_countdown <= 0) { _timer.Stop(); Close(); }
            };
            _timer.Start();
        }

        /// <summary>Russian pluralization: 1 день, 2-4 дня, 5+ дней.</summary>
        private static string Plural(int n, string one, string few, string many)
        {
            // The form comes from the last two digits: 1, 21 and 101 take one, but 11 does not;
            // 2–4 and 22–24 take few, but 12–14 do not; everything else, including 0 and 5–20,
            // takes many. For n = 112, mod10 is 2 but mod100 is 12, so the result is many. A
            // negative n gives negative remainders in C#, so it always lands on many.
            int mod10 = n % 10;
            int mod100 = n % 100;
            if (mod10 == 1 && mod100 != 11) return one;
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20)) return few;
            return many;
        }
    }

    // ==================== ActivationWindow ====================

    /// <summary>
    /// Hardware code display + activation input + Buy button.
    /// Opened from LicenseWindow (expired or trial).
    /// </summary>
    internal class ActivationWindow : Window
    {
        /// <summary>
        /// Holds the pasted activation code; OnCheck reads it when Activate is pressed.
        /// </summary>
        private TextBox _codeBox;

        /// <summary>
        /// Uses the same fixed width and topmost, taskbar-free style as the status window, so it
        /// can show above the status window that opened it.
        /// </summary>
        public ActivationWindow()
        {
            Title                 = "Фундаменты — активация";
            Width                 = 320;
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost               = true;
            ShowInTaskbar         = false;
            Background            = new SolidColorBrush(Color.FromRgb(240, 240, 240));

            Content = BuildContent();
        }

        private UIElement BuildContent()
        {
            var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

            // Copyable serial + copy button
            stack.Children.Add(new TextBlock {
                Text = "Серийный номер:",
                FontSize = 10, Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            // The copy button is docked right before the serial text is added, so the text, as the
            // last child, fills the remaining width to its left.
            var hwidRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var copyHwidBtn = new Button {
                Content    = "Скопировать",
                FontSize   = 9, Height = 20,
                Padding    = new Thickness(6, 0, 6, 0),
                Margin     = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip    = "Скопировать серийный номер в буфер обмена"
            };
            // Copies the raw HWID, not the spaced form shown next to it; clipboard exceptions are
            // swallowed, so a failed copy gives no message.
            copyHwidBtn.Click += (s, e) => {
                try { Clipboard.SetText(LicenseChecker.HWID); } catch { }
            };
            DockPanel.SetDock(copyHwidBtn, Dock.Right);
            hwidRow.Children.Add(copyHwidBtn);
            hwidRow.Children.Add(new TextBlock {
                Text = FormatSerial(LicenseChecker.HWID),
                FontFamily        = new FontFamily("Consolas"),
                FontSize          = 10,
                Foreground        = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(hwidRow);

            // Instructions
            stack.Children.Add(new TextBlock {
                Text = "1. Нажмите «Купить» — откроется страница оплаты.",
                FontSize = 10, Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            stack.Children.Add(new TextBlock {
                Text = "2. После оплаты скопируйте код активации с сайта.",
                FontSize = 10, Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 2)
            });
            stack.Children.Add(new TextBlock {
                Text = "3. Вставьте код в поле ниже и нажмите «Активировать».",
                FontSize = 10, Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Code input (multiline)
            stack.Children.Add(new TextBlock {
                Text = "Код активации:",
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The box is multi-line, so a code pasted with line breaks is accepted; OnCheck trims
            // only the ends, so inner breaks and spaces are passed on as typed.
            _codeBox = new TextBox
            {
                AcceptsReturn = true,
                MinLines = 3,
                MaxLines = 5,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(4),
                FontFamily = new FontFamily("Consolas"),
                FontSize   = 10,
                Margin     = new Thickness(0, 0, 0, 10)
            };
            stack.Children.Add(_codeBox);

            // Contact row
            stack.Children.Add(new TextBlock {
                Text      = "Вопросы: support@vendor.example",
                FontSize  = 10,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin    = new Thickness(0, 0, 0, 12)
            });

            // Buy + Action + Cancel
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var buyBtn = new Button
            {
                Content = "Купить",
                Width   = 90,
                Margin  = new Thickness(4, 0, 4, 0)
            };
            // Opens the same payment base keyed by the escaped HWID, and leaves this dialog open
            // so the code can be pasted afterwards.
            buyBtn.Click += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        "https://vendor.example/buy?product=fdim&s=" +
                        Uri.EscapeDataString(LicenseChecker.HWID));
                }
                catch { }
            };

            var act = new Button
            {
                Content   = "Активировать",
                Width     = 110,
                IsDefault = true,
                Margin    = new Thickness(4, 0, 4, 0)
            };
            // Activate is the default button, so Enter triggers OnCheck; inside the code box,
            // AcceptsReturn makes Enter insert a line break instead.
            act.Click += OnCheck;

            var cancel = new Button
            {
                Content   = "Отмена",
                Width     = 90,
                IsCancel  = true,
                Margin    = new Thickness(4, 0, 4, 0)
            };
            // Setting DialogResult closes the window and makes ShowDialog return false; IsCancel
            // also lets Esc do the same.
            cancel.Click += (s, e) => { this.DialogResult = false; };

            row.Children.Add(buyBtn);
            row.Children.Add(act);
            row.Children.Add(cancel);
            stack.Children.Add(row);

            return stack;
        }

        /// <summary>
        /// An empty or whitespace-only entry is rejected before LicenseChecker is called. Only "ok"
        /// saves the code and closes the dialog. "wrong_hwid" and every other result, including
        /// null, show a warning and keep the dialog open so the code can be corrected.
        /// </summary>
        private void OnCheck(object sender, RoutedEventArgs e)
        {
            string enteredCode = _codeBox.Text.Trim();

            if (string.IsNullOrEmpty(enteredCode))
            {
                MessageBox.Show(
                    "Вставьте код активации с сайта vendor.example",
                    "Фундаменты",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var res = LicenseChecker.ActivateByCode(enteredCode);
            switch (res)
            {
                case "ok":
                    // The code is saved only after ActivateByCode has accepted it and before the
                    // dialog closes, so the caller's IsValid check runs after the save.
                    ActivationHelper.SaveLicenseToRegistry(enteredCode);
                    MessageBox.Show("Лицензия успешно активирована!",
                        "Фундаменты", MessageBoxButton.OK, MessageBoxImage.Information);
                    // A true DialogResult closes the window; the status window does not read it
                    // and checks LicenseChecker.IsValid instead.
                    this.DialogResult = true;
                    break;

                case "wrong_hwid":
                    MessageBox.Show(
                        "Код выдан для другого компьютера.\n\n" +
                        "Если вы сменили ПК или переустановили Windows —\n" +
                        "напишите нам: support@vendor.example",
                        "Фундаменты",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;

                default:
                    MessageBox.Show(
                        "Код не распознан. Убедитесь, что скопировали его\n" +
                        "полностью с сайта vendor.example после оплаты.\n\n" +
                        "Вопросы: support@vendor.example",
                        "Фундаменты",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }
        }

        private static string FormatSerial(string hwid)
        {
            // Removes "FD-", splits on hyphens and, when there are at least three parts, shows the
            // first two parts each split after their fourth character. For example,
            // "FD-ABCD1234-EFGH5678-X" becomes "ABCD 1234 EFGH 5678", and later parts are not
            // shown. With fewer than three parts, the HWID is shown unchanged.
            string[] parts = hwid.Replace("FD-", "").Split('-');
            if (parts.Length >= 3)
                return parts[0].Substring(0, 4) + " " + parts[0].Substring(4) + " " +
                       parts[1].Substring(0, 4) + " " + parts[1].Substring(4);
            return hwid;
        }
    }
}
