using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace fw_update_ui
{
    class ClassBecauseMethodsCannotExistOutsideAClassVisualStudioTellsMe
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // WPF needs the STA thread set by [STAThread], and this catch handles exceptions that
            // escape app.Run on it.
            try
            {
                // Handlers are attached before the App is built so that exceptions during startup
                // also reach them.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                // This covers exceptions raised on Windows Forms message loops only.
                System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

                App app = new App();
                app.InitializeComponent();
                app.Run();
            }
            catch (Exception ex)
            {
                // Show a messagebox with the exception
                ShowExceptionMessage(ex);
            }
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            System.Console.WriteLine(e.Exception.Message);
            ShowExceptionMessage(e.Exception);
        }

        /// <summary>
        /// Raised for exceptions that nothing caught, and the process still terminates after this
        /// handler returns.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs _e)
        {
            // Get the exception object
            Exception e = (Exception)_e.ExceptionObject;
            // Write the exception to the console
            System.Console.WriteLine(e.Message);
            // Show a messagebox with the exception
            ShowExceptionMessage(e);
        }

        // Format a message box ourselves to try to get it to fit on the screen
        private static void ShowExceptionMessage(Exception e)
        {
            System.Windows.MessageBox.Show("An application error occurred:\n\n" + e.Message + "\n\nStack Trace:\n" + e.StackTrace, "Application Error");
        }
    }
}
