/*
 * Reads startup arguments of the form name=value and copies each recognised one onto a new
 * MainWindow, then shows the window. Printer, FwVersion and PgaVersion each append to their own
 * list, so the lists are filled in the order their arguments arrive. Names that match no case are
 * ignored.
 */
using System;
using System.Windows;

namespace SWFWUpdater
{
    /// <summary>
    /// The start: the host application passes Name=value arguments (names case-insensitive);
    /// Printer, FwVersion and PgaVersion are given once per printer, in the same order.
    /// </summary>
    public partial class App : Application
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            var mainWindow = new MainWindow();

            foreach (var arg in e.Args)
            {
                var parts = arg.Split(new[] { '=' }, 2);
                var value = parts.Length > 1 ? parts[1] : "";

                // Lower-casing the name before matching makes "PRINTER" and "printer" equal. A
                // name that matches no case falls through and is skipped.
                switch (parts[0].ToLowerInvariant())
                {
                    case "updatelink":
                        mainWindow.UpdateLink = value;
                        break;
                    case "swcurrentversion":
                        mainWindow.SwCurrentVersion = value;
                        break;
                    case "printerdrivercurrentversion":
                        mainWindow.PrinterDriverCurrentVersion = value;
                        break;
                    case "printer":
                        mainWindow.PrinterList.Add(value);
                        break;
                    case "fwversion":
                        mainWindow.FwVersionList.Add(value);
                        break;
                    case "pgaversion":
                        // A value that is not an integer throws here and ends startup. An empty
                        // value counts as not an integer.
                        mainWindow.PgaVersionList.Add(Convert.ToInt32(value));
                        break;
                    case "quickcheck":
                        // Only the name matters here, and any value after '=' is ignored.
                        mainWindow.QuickCheck = true;
                        break;
                    case "runafter":
                        mainWindow.RunAfter = value;
                        break;
                    case "language":
                        // The name is parsed ignoring case and stored as the enum's numeric value.
                        // An unknown name throws ArgumentException.
                        mainWindow.LanguageIn = (short)(MainWindow.Languages)Enum.Parse(typeof(MainWindow.Languages), value, true);
                        break;
                }
            }

            // The window is shown only after every argument has been applied.
            mainWindow.Show();
        }
    }
}
