/*
 * Drives the licensing dialog shown before the main window. The user either enters an activation
 * key or registers a trial with an academy name and phone. Each path awaits the licensing service
 * and then switches between the form, success and error panels. Toggle buttons swap the activation
 * and trial fields inside the form, along with the welcome texts. Success is reported to the
 * caller only through the start button, which sets DialogResult to true.
 */
using System;
using System.Windows;
using DalmeRex.Services;

namespace DalmeRex
{
    internal partial class ActivationWindow : Window
    {
        private readonly LicensingService _licensingService;

        public ActivationWindow()
        {
            InitializeComponent();
            _licensingService = new LicensingService();
            
            // Load HWID string for presentation
            TxtHWID.Text = _licensingService.GetHardwareId();
            
            // Update button texts
            string daysText = GetTrialDaysText(LicensingService.DefaultTrialDays);
            // Trial length comes from the shared default, so this button and the trial description
            // built in BtnToggleTrial_Click use the same wording.
            BtnToggleTrial.Content = $"بدء فترة تجريبية مجانية ({daysText})";
        }

        /// <summary>
        /// Picks the Arabic counting form for a number of days. 1 and 2 have their own singular and
        /// dual words, and 3 to 10 use the plural noun. Anything else, including 0 and 11 and
        /// above, puts the singular noun after the number, so 7 gives "7 أيام" and 14 gives "14
        /// يوم".
        /// </summary>
        private string GetTrialDaysText(int days)
        {
            if (days == 1) return "يوم واحد";
            if (days == 2) return "يومين";
            if (days >= 3 && days <= 10) return $"{days} أيام";
            return $"{days} يوم";
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is trimmed so a pasted key with spaces still works, and a
            // blank box stops before any network call.
            string key = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                TxtStatus.Text = "يرجى إدخال كود التفعيل أولاً.";
                return;
            }

            // Disabled while the request runs so a second click cannot start a parallel
            // activation; it is re-enabled only on failure, because success hides the form.
            BtnActivate.IsEnabled = false;
            TxtStatus.Text = "جاري الاتصال بسيرفر نوركس للتحقق...";
            TxtStatus.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;

            var result = await _licensingService.ActivateAsync(key, true);

            if (result.Status == "success")
            {
                // Show success panel
                FormPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Collapsed;
                SuccessPanel.Visibility = Visibility.Visible;
                // With the close button hidden, the start button is the way out of the success
                // panel, and it makes ShowDialog return true.
                BtnClose.Visibility = Visibility.Collapsed; // Hide X close button
                
                // Drops the word for academy from the returned name so the greeting does not
                // repeat it; "أكاديمية النور" becomes "النور".
                var cleanAcademyName = result.Academy.Replace("أكاديمية", "").Trim();
                TxtSuccessTitle.Text = $"أهلاً بك {cleanAcademyName}";
                TxtSuccessMsg.Text = $"تم تفعيل نظام نوركس بنجاح! أكاديميتك الآن مجهزة بأحدث الأدوات الإدارية الاحترافية. نحن فخورون بانضمامك إلينا.";
            }
            else
            {
                // Show error panel
                FormPanel.Visibility = Visibility.Collapsed;
                SuccessPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Visible;
                // The service's message is shown unchanged, and the user returns to the form
                // through BtnBack_Click.
                TxtErrorDetails.Text = result.Message;
                BtnActivate.IsEnabled = true;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Back to form from error
            ErrorPanel.Visibility = Visibility.Collapsed;
            FormPanel.Visibility = Visibility.Visible;
            TxtStatus.Text = "";
            
            // Reset to default activation tab
            TrialFieldsPanel.Visibility = Visibility.Collapsed;
            // Only a failed activation opens the error panel, so the form is reset to the
            // activation fields and the same welcome texts that BtnToggleActivate_Click sets.
            ActivationFieldsPanel.Visibility = Visibility.Visible;
            TxtWelcomeTitle.Text = "أهلاً بك في عالم الإدارة الرقمية الاحترافية";
            TxtWelcomeDesc.Text = "يرجى إدخال كود التفعيل الذي استلمته عند الشراء لتشغيل البرنامج على هذا الجهاز.";
        }

        private void BtnToggleTrial_Click(object sender, RoutedEventArgs e)
        {
            ActivationFieldsPanel.Visibility = Visibility.Collapsed;
            TrialFieldsPanel.Visibility = Visibility.Visible;
            
            TxtWelcomeTitle.Text = "تسجيل الفترة التجريبية المجانية";
            string daysText = GetTrialDaysText(LicensingService.DefaultTrialDays);
            TxtWelcomeDesc.Text = $"يرجى إدخال اسم الأكاديمية ورقم الهاتف لتفعيل الفترة التجريبية الخاصة بك فوراً وبدون كود (لمدة {daysText}).";
            TxtStatus.Text = "";
        }

        private void BtnToggleActivate_Click(object sender, RoutedEventArgs e)
        {
            TrialFieldsPanel.Visibility = Visibility.Collapsed;
            ActivationFieldsPanel.Visibility = Visibility.Visible;
            
            TxtWelcomeTitle.Text = "أهلاً بك في عالم الإدارة الرقمية الاحترافية";
            TxtWelcomeDesc.Text = "يرجى إدخال كود التفعيل الذي استلمته عند الشراء لتشغيل البرنامج على هذا الجهاز.";
            TxtStatus.Text = "";
        }

        private async void BtnRegisterTrial_Click(object sender, RoutedEventArgs e)
        {
            string academyName = TxtAcademyName.Text.Trim();
            string phone = TxtPhone.Text.Trim();

            if (string.IsNullOrEmpty(academyName))
            {
                TxtStatus.Text = "يرجى إدخال اسم الأكاديمية.";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }
            if (string.IsNullOrEmpty(phone))
            {
                TxtStatus.Text = "يرجى إدخال رقم الهاتف.";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            BtnRegisterTrial.IsEnabled = false;
            TxtStatus.Text = "جاري تسجيل الفترة التجريبية...";
            TxtStatus.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;

            var result = await _licensingService.RegisterTrialAsync(academyName, phone);

            // Registration succeeds on either a success or an active status, while activation
            // accepts success only.
            if (result.Status == "success" || result.Status == "active")
            {
                // Show success panel
                FormPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Collapsed;
                SuccessPanel.Visibility = Visibility.Visible;
                BtnClose.Visibility = Visibility.Collapsed;
                
                var cleanAcademyName = academyName.Replace("أكاديمية", "").Trim();
                TxtSuccessTitle.Text = $"أهلاً بك {cleanAcademyName}";
                TxtSuccessMsg.Text = $"تم تفعيل الفترة التجريبية بنجاح! لديك {result.TrialDays} أيام لتجربة كافة مميزات النظام بالكامل.";
            }
            else
            {
                // Trial failures stay on the form in the status line instead of the error panel,
                // so the typed name and phone remain for a retry.
                TxtStatus.Text = result.Message;
                TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
                BtnRegisterTrial.IsEnabled = true;
            }
        }

        private void Social_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each social button carries its link in Tag; a sender without a string tag does
                // nothing.
                if (sender is System.Windows.Controls.Button btn && btn.Tag is string url)
                {
                    // UseShellExecute hands the link to the shell so it opens in its default
                    // handler, and any launch failure is swallowed below.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog in App return
            // true, which lets startup continue to the main window.
            DialogResult = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing without a DialogResult makes ShowDialog return false, so App shuts the
            // application down.
            this.Close();
        }
    }
}
