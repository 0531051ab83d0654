using System;
using System.Diagnostics;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Globalization;
namespace Jalrerel.SysMonitor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Raised when an exception occurs on the main STA thread, and therefore will cause the program to exit. Shows the exception details and exits the program.
        /// </summary>
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The message box blocks until the user closes it, so the process stays alive while
            // the details are read. ToString includes the stack trace and inner exceptions.
            MessageBox.Show("The program just crashed. In order to prevent data loss, the program must now close. Error details: " + e.Exception.ToString() + Environment.NewLine + Environment.NewLine + "Please contact Fabrikam Tools with this information. Press CTRL+C to copy this information to your clipboard, then press CTRL+V to paste it in an email message to support@fabrikam.example.","System Monitor must exit.", MessageBoxButton.OK, MessageBoxImage.Error);
            // Kill ends the process at once, without Exit events or further dispatcher work.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// We wish to have consistent date formatting.
        /// </summary>
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // CurrentCulture controls date and number formatting, and only on this thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // UICulture separately controls which localized resources are loaded.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        }
    }
}
