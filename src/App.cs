/*
 * Starts the security watchdog and lets the ApiUrl app setting replace LicenseManager's address.
 * It then checks any cached key with the server without user input and opens either the control
 * panel or the activation window. Both windows are built by the shared static helpers, which lay
 * out a right-to-left panel, add buttons that run a plain action, and show an OperationResult in a
 * message box. The activation window opens the control panel only after the server accepts the
 * typed key. The control panel keeps its licence text in step with LicenseManager's LicenseUpdated
 * event, and its buttons call RobloxManager.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace SybeRel.Core
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            SecurityManager.StartSecurityWatchdog();

            string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
            // An empty or missing setting leaves LicenseManager's own ApiUrl in place.
            if (!string.IsNullOrEmpty(apiUrl))
            {
                LicenseManager.ApiUrl = apiUrl;
            }

            // The main window opens only after the server accepts the saved or the entered key.
            string savedKey = LicenseManager.LoadCachedKey();
            // An empty cached key short-circuits the check, so no request is made and the
            // activation window is shown.
            bool licensed = !string.IsNullOrEmpty(savedKey) && LicenseManager.VerifyLicense(savedKey, false).Success;
            new App().Run(licensed ? new MainWindow() : new ActivationWindow());
        }

        public static StackPanel CreatePanel(Window window, string title)
        {
            var panel = new StackPanel { Margin = new Thickness(16) };
            window.Title = title;
            // Right-to-left suits the Arabic labels that every window here uses.
            window.FlowDirection = FlowDirection.RightToLeft;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.Content = panel;
            return panel;
        }

        public static void AddButton(StackPanel panel, string text, Action onClick)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
            // Sender and event args are dropped, so callers only pass a parameterless Action.
            button.Click += (sender, e) => onClick();
            panel.Children.Add(button);
        }

        public static void ShowResult(OperationResult result)
        {
            MessageBox.Show(result.Message, "النتيجة", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
    }

    public class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            StackPanel panel = App.CreatePanel(this, "تفعيل الاشتراك");
            panel.Children.Add(new TextBlock { Text = "أدخل كود الاشتراك:" });
            var keyBox = new TextBox { MinWidth = 320, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(keyBox);
            App.AddButton(panel, "تفعيل", () =>
            {
                // The key is read from the box when the button is clicked, and here the second
                // argument is true, unlike the startup check.
                OperationResult result = LicenseManager.VerifyLicense(keyBox.Text, true);
                App.ShowResult(result);
                if (result.Success)
                {
                    // The control panel is shown before this window closes, because under WPF's
                    // default shutdown on last window close, closing first would end the
                    // application.
                    new MainWindow().Show();
                    Close();
                }
            });
        }
    }

    public class MainWindow : Window
    {
        private readonly TextBlock _licenseText = new TextBlock();

        public MainWindow()
        {
            StackPanel panel = App.CreatePanel(this, "لوحة التحكم");
            panel.Children.Add(_licenseText);
            // Shows the current licence before any update arrives.
            ShowLicense(LicenseManager.Current);
            // The licence is updated on timer threads, so the text is refreshed on the window's own.
            LicenseManager.LicenseUpdated += info => Dispatcher.BeginInvoke(new Action(() => ShowLicense(info)));

            App.AddButton(panel, "تحسين أداء اللعبة", () => ShowOutcome(RobloxManager.OptimizeRobloxPerformance(),
                "تم تطبيق إعدادات الأداء على اللعبة.", "لم يتم العثور على اللعبة المثبتة."));
            App.AddButton(panel, "تشغيل اللعبة", () => ShowOutcome(RobloxManager.LaunchRobloxSafe(),
                "تم تشغيل اللعبة.", "تعذر تشغيل اللعبة."));
            App.AddButton(panel, "تنظيف الكاش وإصلاح تسجيل الدخول", () => App.ShowResult(RobloxManager.ClearCacheAndFixLogin()));
            App.AddButton(panel, "تفعيل الحفظ الدائم للخرائط", () => App.ShowResult(RobloxManager.SetupPersistentMapCache()));
            // KillRobloxProcesses returns nothing, so this button always reports success.
            App.AddButton(panel, "إغلاق اللعبة", () =>
            {
                RobloxManager.KillRobloxProcesses();
                App.ShowResult(new OperationResult(true, "تم إغلاق اللعبة."));
            });
        }

        private void ShowLicense(LicenseInfo info)
        {
            _licenseText.Text = $"العميل: {info.ClientName}\nالباقة: {info.PlanName}\nالمدة المتبقية: {info.ExpiryString}\n" +
                                $"الأجهزة النشطة: {info.ActiveDevices} من {info.MaxDevices}";
        }

        private static void ShowOutcome(bool success, string successMessage, string failureMessage)
        {
            App.ShowResult(new OperationResult(success, success ? successMessage : failureMessage));
        }
    }
}
