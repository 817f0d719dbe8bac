/*
 * Loads the embedded USB library and registers a resolver that answers assembly lookups from the
 * cache that EmbeddedAssembly.Load fills. It then opens the firmware update form only on a 64-bit
 * Windows whose version is 6.1 or 10.0, and shows a warning on any other system.
 */
using System;



using System.Windows.Forms;
using System.Reflection;

namespace BelbeZa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            
           //Loading Dynamic-link library (DLL)s  
            EmbeddedAssembly.Load("BelbeZa.Dlls.USBLibrary.dll", "USBLibrary.dll");
            // The handler matches the requested full name exactly against the cache, so only
            // assemblies that Load stored can be supplied this way.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
           
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (IsValidOS() == false)
            {
                MessageBox.Show("Firmware Upgarde application is supported only in 64 bit Windows 7 and Windows 10 Operating System.", "Firmware Upgarde", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // No message loop has started yet, so Main simply returns after the warning.
                Application.Exit();
            }
            else
            {
                Application.Run(new UpdateFirmware());
            }


        }

        /// <summary>
        /// Returns true only for a 64-bit OS reporting version 6.1 or 10.0. A 32-bit OS, or another
        /// version such as 6.3, gives false.
        /// </summary>
        private static bool IsValidOS()
        {
            bool isValid = false;
            if (Environment.Is64BitOperatingSystem)
            {
                Version osVersion = Environment.OSVersion.Version;
                if ((osVersion.Major == 6)&&(osVersion.Minor == 1))
                {
                    isValid = true;
                }
                else if ((osVersion.Major == 10) && (osVersion.Minor == 0))
                {
                    isValid = true;
                }
            }
            return isValid;
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Returns null for any name that Load did not cache.
            return EmbeddedAssembly.Get(args.Name);
        }
    }
}
