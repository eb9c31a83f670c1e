/*
 * Entry point that registers global exception handlers, then builds and runs the App, reporting
 * any exception that reaches it in a message box with its message and stack trace.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace fw_update_ui
{
    class ClassBecauseMethodsCannotExistOutsideAClassVisualStudioTellsMe
    {
        /// <summary>
        /// The UI framework requires the main thread to be single-threaded apartment.
        /// </summary>
        [System.STAThreadAttribute()]
        public static void Main()
        {
            try
            {
                // Handlers are attached before the App is created, so failures during startup are
                // reported too.
                System.AppDomain.CurrentDomain.UnhandledException +=
                    new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Application.ThreadException +=
                    new ThreadExceptionEventHandler(Application_ThreadException);

                var app = new fw_update_ui.App();
                app.InitializeComponent();
                app.Run();
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown synchronously on the main thread that escape Run; the
                // process ends after the box is closed.
                ShowExceptionMessage(ex);
            }
        }
        /// <summary>
        /// Raised for exceptions on Windows Forms UI threads.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            System.Console.WriteLine(e.Exception.Message);
            ShowExceptionMessage(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs _e)
        {
            // ExceptionObject is typed object, so it is cast to Exception to read its message and
            // stack trace.
            System.Exception e = (Exception)_e.ExceptionObject;
            System.Console.WriteLine(e.Message);
            ShowExceptionMessage(e);
        }

        private static void ShowExceptionMessage(Exception e)
        {
            System.Windows.MessageBox.Show("An application error occurred:\n\n" + e.Message + "\n\nStack Trace:\n" + e.StackTrace, "Application Error");
        }
    }
}
