/*
 * Gates the WPF firmware updater on Administrator rights, then hooks assembly resolution so
 * missing DLLs load from embedded resources. After that it shows the main window, initializes the
 * shared FirmwareUpdater, wires window subscriptions and starts disk monitoring last. On exit it
 * stops monitoring before deinitializing.
 */
using System;
using System.Reflection;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Resources;
using System.Collections.Generic;
using System.Linq;
using fw_update_ui;

namespace fw_update_ui
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null if startup shuts down at the elevation check; AppExit's null checks rely on
        /// that.
        /// </summary>
        private FirmwareUpdater FwUpdater;

        private void AppStartup(object sender, StartupEventArgs args)
        {
            Console.WriteLine("Application startup");

            if (!IsElevated())
            {
                MessageBox.Show("The Firmware Updater must be run as Administrator!");
                Current.Shutdown();
                return;
            }

            // Registered before any window or updater code runs, so references to embedded DLLs
            // made there can be resolved.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            var mainWindow = new MainWindow();
            mainWindow.Show();

            FwUpdater = FirmwareUpdater.Instance;
            if (!FwUpdater.Init())
            {
                MessageBox.Show("Failed to initialize the firmware updater!");
                Current.Shutdown();
                return;
            }

            // Runs only after Init succeeds and before the disk monitor starts.
            mainWindow.SetupSubscriptions();

            FwUpdater.StartDiskMonitor();
        }

        private void AppExit(object sender, ExitEventArgs e)
        {
            if (FwUpdater != null && !FwUpdater.StopDiskMonitor())
            {
                Console.WriteLine("Failed to stop disk monitor!");
            }

            if (FwUpdater != null && !FwUpdater.Deinit())
            {
                Console.WriteLine("Failed to deinitialize firmware updater!");
            }

            Console.WriteLine("Application exit");
        }

        private static System.Reflection.Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(e.Name);

            string dllName = assemblyName.Name + ".dll";

            // Matches by suffix: a request for "Foo, Version=..." becomes "Foo.dll", so a resource
            // such as "fw_update_ui.Foo.dll" matches; if several match, the first is used.
            IEnumerable<string> resources = executingAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (!resources.Any())
            {
                //! Nothing found to resolve
                Console.WriteLine($"No resource found for dll '{dllName}'");
                // Returning null lets the runtime fall back to its normal failure for that
                // assembly.
                return null;
            }

            using (Stream stream = executingAssembly.GetManifestResourceStream(resources.First()))
            {
                Console.WriteLine($"Loading '{dllName}' DLL from resources");
                byte[] assemblyRaw = new byte[stream.Length];
                try
                {
                    stream.Read(assemblyRaw, 0, assemblyRaw.Length);
                    return Assembly.Load(assemblyRaw);
                }
                catch (IOException)
                {
                    Console.WriteLine($"IOError: failed to load DLL '{dllName}'");
                }
                catch (Exception e2)
                {
                    Console.WriteLine($"Failed to load DLL '{dllName}': {e2.Message}");
                }
            }

            // Reached only after a load exception has been caught and logged.
            return null;
        }

        private bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // With UAC, an administrator account running unelevated fails this check.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
