/*
 * Shows the ASCOM Chooser for telescope drivers and prints the chosen driver id to standard output
 * for a calling process to read. The first argument preselects a driver. Exit codes: 0 after the
 * dialog returns, 2 if the Chooser ProgID is absent, 3 if creation fails, 1 for other exceptions,
 * whose message goes to stderr.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SkySwitchPro.AscomHelper
{
    internal static class Program
    {
        /// <summary>
        /// The COM Chooser and its Windows Forms dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The driver id to preselect; the device type is fixed to Telescope below.
                string currentProgId = args.Length > 0 ? (args[0] ?? string.Empty) : string.Empty;

                Type? chooserType = Type.GetTypeFromProgID("ASCOM.Utilities.Chooser");
                if (chooserType == null)
                {
                    Console.Error.WriteLine("ASCOM Platform is not installed (ASCOM.Utilities.Chooser ProgID not found).");
                    return 2;
                }

                object? chooser = Activator.CreateInstance(chooserType);
                if (chooser == null)
                {
                    Console.Error.WriteLine("Failed to create ASCOM Chooser COM instance.");
                    return 3;
                }

                try
                {
                    // With dynamic, members are resolved at runtime through COM, so no
                    // compile-time ASCOM reference is needed.
                    dynamic c = chooser;
                    c.DeviceType = "Telescope";
                    string? pick = c.Choose(currentProgId);
                    // A null pick prints an empty line and still exits with 0.
                    Console.WriteLine(pick ?? string.Empty);
                    return 0;
                }
                finally
                {
                    try
                    {
                        // Runs even if Choose throws, and release errors are ignored so they
                        // cannot replace the exit code.
                        Marshal.FinalReleaseComObject(chooser);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
