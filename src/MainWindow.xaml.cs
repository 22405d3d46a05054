/*
 * Checks a web-published update description for newer application software, printer firmware and
 * PGA images, and printer driver, shows the outcome in this window, and on request downloads and
 * installs them. On load, the versions handed in through the public properties are compared with
 * XMLWebUpdate's values. Each check appends localized text to UpdateMessage, and the firmware
 * check fills FwUpdateFileList in step with PrinterList. In quick-check mode the result becomes
 * the process exit code and the window closes. The Update button starts two BackgroundWorkers, one
 * applying firmware, then driver, then staging the software MSI, the other creeping the progress
 * bar during the software download, and the UI-thread completion handler runs msiexec, reports,
 * may offer a reboot, launches RunAfter and closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Resources;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace SWFWUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly TracerST _trace;
        private StringHandlerST myStringHandler;
        /// <summary>
        /// Folder under CommonApplicationData that holds the log file; the constructor creates it
        /// if it is absent.
        /// </summary>
        private string programDataPath;
        private XMLWebUpdate _webUpdate;
        /// <summary>
        /// Runs UpdateFirmwareAndPga, UpdatePrinterDriver and UpdateSoftware off the UI thread; any
        /// exception they throw reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private readonly BackgroundWorker backgroundWorkerRunUpdate = new BackgroundWorker();
        /// <summary>
        /// Only advances the progress bar while _fDownloading is true; it does no update work
        /// itself.
        /// </summary>
        private readonly BackgroundWorker backgroundWorkerProgressBar = new BackgroundWorker();
        private string _softwareUpdatePath;
        /// <summary>
        /// True only while MyWaitForExit is polling an external process; MainWindow_OnClosing
        /// refuses to close the window while it is set.
        /// </summary>
        private bool _fUpdating;
        /// <summary>
        /// Written by the update worker around the software download and read in a loop by the
        /// progress-bar worker on another thread, hence volatile.
        /// </summary>
        private volatile bool _fDownloading;
        /// <summary>
        /// Cleared at the start of each update run and set by UpdateDriver before its first
        /// attempt, so RunWorkerCompleted offers the reboot prompt whenever a driver install was
        /// tried, even one that failed.
        /// </summary>
        private bool _fDriverUpdated;

        public string UpdateLink { get; set; }
        public string SwCurrentVersion { get; set; }
        public string PrinterDriverCurrentVersion { get; set; }
        /// <summary>
        /// Parallel to PrinterList and PgaVersionList: entry i is the installed firmware string of
        /// printer i, and Window_Loaded refuses to go on if its count differs from PrinterList's.
        /// </summary>
        public List<string> FwVersionList { get; set; }
        /// <summary>
        /// Installed PGA version per printer, indexed like FwVersionList; it needs at least as many
        /// entries as FwVersionList, or the firmware check throws, returns false and the whole
        /// check fails.
        /// </summary>
        public List<int> PgaVersionList { get; set; }
        public List<String> PrinterList { get; set; }

        // FW update filenames from the web
        public List<String> FwUpdateFileList { get; set; }
        /// <summary>
        /// When true, Window_Loaded only checks, sets Environment.ExitCode from UpdateCode and
        /// closes without showing the update UI.
        /// </summary>
        public bool QuickCheck { get; set; }
        public string CmdLine { get; set; }

        /// <summary>
        /// After update, launch this application
        /// </summary>
        public string RunAfter { get; set; }

        /// <summary>
        /// Quick-check result cast to the process exit code: Unknown=0 (check failed), NoUpdate=1,
        /// UpdateNoRestart=2 (firmware or driver only), UpdateRestartRequired=3 (software update
        /// pending).
        /// </summary>
        public enum UpdateCode { Unknown = 0,
            NoUpdate,
            UpdateNoRestart,
            UpdateRestartRequired
        };

        /// <summary>
        /// Localized strings come from the "SWFWUpdater.Strings.SWFWUpdater" resources in this
        /// assembly; the constructor hands this manager to StringHandlerST.
        /// </summary>
        private ResourceManager m_ResourceManager = new ResourceManager("SWFWUpdater.Strings.SWFWUpdater", Assembly.GetExecutingAssembly());
        private CultureInfo m_EnglishCulture = new CultureInfo("en-US");
        private CultureInfo m_SpanishCulture = new CultureInfo("es-ES");
        private CultureInfo m_GermanCulture = new CultureInfo("de-DE");
        private CultureInfo m_FrenchCulture = new CultureInfo("fr-FR");
        private CultureInfo m_ItalianCulture = new CultureInfo("it-IT");
        private CultureInfo m_JapaneseCulture = new CultureInfo("ja-JP");
        private CultureInfo m_KoreanCulture = new CultureInfo("ko-KR");
        private CultureInfo m_ChineseCulture = new CultureInfo("zh-CHS");
        private CultureInfo m_ChineseTradCulture = new CultureInfo("zh-tw");
        private CultureInfo m_DutchCulture = new CultureInfo("nl-NL");
        private CultureInfo m_SwedishCulture = new CultureInfo("sv-SE");
        private CultureInfo m_FinnishCulture = new CultureInfo("fi-FI");
        private CultureInfo m_DanishCulture = new CultureInfo("da-DK");
        private CultureInfo m_RussianCulture = new CultureInfo("ru-RU");
        private CultureInfo m_NorwegianCulture = new CultureInfo("no");
        private CultureInfo m_CzechCulture = new CultureInfo("cs-CZ");
        private CultureInfo m_GreekCulture = new CultureInfo("el-GR");
        private CultureInfo m_PortugueseCulture = new CultureInfo("pt-BR");

        /// <summary>
        /// Numeric codes for LanguageIn: Unknown=0, English=1, German=2, Spanish=3, French=4,
        /// Italian=5, Japanese=6, ChineseSimp=7, Korean=8, ChineseTrad=9.
        /// </summary>
        public enum Languages : uint
        {
            Unknown,
            English,
            German,
            Spanish,
            French,
            Italian,
            Japanese,
            ChineseSimp,
            Korean,
            ChineseTrad
        };

        /// <summary>
        /// Holds a Languages value as a short; SetCulture maps it to a UI culture, and any value
        /// not listed there, including Unknown, falls back to English.
        /// </summary>
        public short LanguageIn { get; set; }

        /// <summary>
        /// Sets defaults, prepares the log folder and tracer, and wires both background workers;
        /// the caller fills the public properties before the window loads.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The window stays minimized during construction and loading; Window_Loaded restores
            // it to Normal once the check is done.
            WindowState = WindowState.Minimized;

            FwVersionList = new List<string>();
            PgaVersionList = new List<int>();
            PrinterList = new List<String>();
            FwUpdateFileList = new List<String>();
            QuickCheck = false;
            LanguageIn = (short) Languages.English;
            RunAfter = "";

            // Builds the path by concatenating a backslash-separated subfolder onto
            // CommonApplicationData.
            programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PTI\\LX500";

            if (!Directory.Exists(programDataPath))
                Directory.CreateDirectory(programDataPath);

            _trace = TracerST.Instance;
            // Tracing must be set up before Window_Loaded writes its banner, and every later log
            // call goes to this file.
            _trace.SetupTraceSource("SWFWUpdater", programDataPath + "\\SWFWUpdater.log");

            myStringHandler = StringHandlerST.Instance;
            // StringHandlerST is a shared singleton, so each later GetString call in this window
            // resolves through this resource manager.
            myStringHandler.ResManager = m_ResourceManager;
            
            // The progress-bar worker reports progress but has no completion handler; it stops on
            // its own once _fDownloading drops back to false.
            backgroundWorkerProgressBar.DoWork += backgroundWorkerProgressBar_DoWork;
            backgroundWorkerProgressBar.WorkerReportsProgress = true;
            backgroundWorkerProgressBar.ProgressChanged += backgroundWorkerProgressBar_ProgressChanged;

            // The update worker needs RunWorkerCompleted because the MSI install, the result
            // dialogs and the closing all happen there on the UI thread.
            backgroundWorkerRunUpdate.DoWork += backgroundWorkerRunUpdate_DoWork;
            backgroundWorkerRunUpdate.WorkerReportsProgress = true;
            backgroundWorkerRunUpdate.ProgressChanged += backgroundWorkerRunUpdate_ProgressChanged;
            backgroundWorkerRunUpdate.RunWorkerCompleted += backgroundWorkerRunUpdate_RunWorkerCompleted;
        }

        /// <summary>
        /// Logs the inputs, sets the culture, reads the update description from UpdateLink, runs
        /// every check, and then either ends a quick check with an exit code or shows the result
        /// with UpdateUI.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Tracks whether Close was requested here, so the window is not made topmost at the
            // end when it is already closing.
            var closeRequested = false;
            
            _trace.LogMsg("#########################################################################################");
            _trace.LogMsg("##  Starting Torlafen LX500 Updater - " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _trace.LogMsg("##  Update Location: " + UpdateLink);
            
            if (String.IsNullOrEmpty(SwCurrentVersion))
                _trace.LogMsg("##  SW Not defined");
            else
                _trace.LogMsg("##  SW Current Version: " + SwCurrentVersion);

            if (String.IsNullOrEmpty(PrinterDriverCurrentVersion))
                _trace.LogMsg("##  Printer Driver Version Not defined");
            else
                _trace.LogMsg("##  Printer Driver Current Version: " + PrinterDriverCurrentVersion);

            // No firmware versions means no printers are checked. A count mismatch with
            // PrinterList would misalign the index-based lists, so Close is requested, although
            // the rest of this handler still runs.
            if (FwVersionList.Count == 0)
                _trace.LogMsg("##  FW Not defined");
            else if (FwVersionList.Count != PrinterList.Count)
            {
                _trace.LogError(String.Format("# of printers ({0}) and FWVersions ({1}) mismatch", PrinterList.Count, FwVersionList.Count));
                closeRequested = true;
                Close();
            }
            else
            {
                foreach (var printer in PrinterList)
                    _trace.LogMsg("##  Printer: " + printer);
                foreach (var fwVersion in FwVersionList)
                    _trace.LogMsg("##  FW Current Version: " + fwVersion);
            }

            _trace.LogMsg("##  Quick Check Mode: " + QuickCheck.ToString());
            _trace.LogMsg("##  RunAfter: " + RunAfter);
            _trace.LogMsg("##  Language: " + LanguageIn.ToString());
            _trace.LogMsg("#########################################################################################");

            // The culture must be set before the first GetString call so the title and all
            // messages come out in the requested language.
            SetCulture();
            Title = myStringHandler.GetString("Title");
            // Clears the message block because the check methods only append to
            // UpdateMessage.Inlines.
            UpdateMessage.Inlines.Clear();

            // UpdateLink is both the address of the update description and the base for the
            // download addresses, which replace its file name with each update file's name.
            _webUpdate = new XMLWebUpdate(UpdateLink);

            // A failure to read the website is logged and shown as a no-internet message, but the
            // checks below still run against whatever _webUpdate then holds.
            try
            {
                _webUpdate.Refresh();
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception reading Website " + ex.Message);
                UpdateLabel.Content = "";
                UpdateMessage.Text = myStringHandler.GetString("ErrNoInternet");
            }

            var SWUpdateNeeded = false;
            var FWUpdateNeeded = false;
            var PrinterDriverUpdateNeeded = false;
            var ScannerDriverUpdateNeeded = false;
            var finalUpdateCode = UpdateCode.NoUpdate;
            // Returns false if any check threw; the out flags are valid only up to the check that
            // failed.
            var fUpdateChecked = CheckForUpdate(out SWUpdateNeeded, out FWUpdateNeeded, out PrinterDriverUpdateNeeded, out ScannerDriverUpdateNeeded);
            
            // In quick check a software update outranks all others: e.g. software and firmware
            // both newer gives UpdateRestartRequired (3), firmware alone gives UpdateNoRestart
            // (2), a failed check gives Unknown (0).
            if(QuickCheck)
            {
                if (fUpdateChecked)
                {
                    if (SWUpdateNeeded)
                        finalUpdateCode = UpdateCode.UpdateRestartRequired;
                    else if (FWUpdateNeeded || PrinterDriverUpdateNeeded || ScannerDriverUpdateNeeded)
                        finalUpdateCode = UpdateCode.UpdateNoRestart;
                }
                else
                    finalUpdateCode = UpdateCode.Unknown;

                // The exit code is set before Close so it is in place when the application shuts
                // down.
                Environment.ExitCode = (int) finalUpdateCode;
                closeRequested = true;
                _trace.LogMsg("Closing down.  ExitCode = " + finalUpdateCode.ToString());
                Close();
            }
            else
                UpdateUI(fUpdateChecked, (SWUpdateNeeded | FWUpdateNeeded | PrinterDriverUpdateNeeded | ScannerDriverUpdateNeeded));

            // Restores the window even after a close request; Topmost is set only when the window
            // stays open.
            WindowState = WindowState.Normal;
            if (!closeRequested)
                Topmost = true;
        }

        /// <summary>
        /// Picks the header and the Update button's visibility; the detailed text was already built
        /// by the CheckForUpdate methods.
        /// </summary>
        private void UpdateUI(bool fCheckedUpdate, bool fUpdateNeeded)
        {
            // Assigning Text replaces every inline added by the checks, so the partial results are
            // dropped in favour of the no-internet message.
            if (!fCheckedUpdate)
            {
                UpdateLabel.Content = "";
                UpdateMessage.Text = myStringHandler.GetString("ErrNoInternet");
                UpdateButton.Visibility = Visibility.Hidden;
                return;
            }
            // The Update button is only made visible here; with nothing to update its visibility
            // is left as it was.
            if (fUpdateNeeded)
            {
                UpdateLabel.Content = myStringHandler.GetString("UpdateDetails");
                UpdateButton.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateLabel.Content = myStringHandler.GetString("UpToDate");
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order, software, firmware, then printer driver, which is also
        /// the order their text appears in UpdateMessage; the first check that fails stops the rest
        /// and makes the result false.
        /// </summary>
        private bool CheckForUpdate(out bool SWUpdateNeeded, out bool FWUpdateNeeded, out bool printerDriverUpdateNeeded, out bool scannerDriverUpdateNeeded)
        {
            SWUpdateNeeded = false;
            FWUpdateNeeded = false;
            printerDriverUpdateNeeded = false;
            scannerDriverUpdateNeeded = false;

            // If the software check throws, firmware and driver are never checked and
            // FwUpdateFileList stays empty.
            if (!CheckForUpdate_SW(ref SWUpdateNeeded))
                return false;
            if (!CheckForUpdate_FW(ref FWUpdateNeeded))
                return false;
            if (!CheckForUpdate_PrinterDriver(out printerDriverUpdateNeeded))
                return false;
            return true;
        }

        /// <summary>
        /// For each printer, compares its installed firmware and PGA with the web's single firmware
        /// version, writes a section to UpdateMessage and appends one entry to FwUpdateFileList;
        /// returns false on any exception, such as PgaVersionList being shorter than FwVersionList.
        /// </summary>
        private bool CheckForUpdate_FW(ref bool fwUpdateNeeded)
        {
            try
            {
                // With no firmware versions the method adds nothing and still returns true.
                if (FwVersionList.Count > 0)
                {
                    var printerIndex = 0;
                    foreach(var fwVersionInstalled in FwVersionList)
                    {
                        // Every printer is compared against the same web firmware version, PGA
                        // version and file; only the installed values change with printerIndex.
                        var fwVersionToUpdate = _webUpdate.FirmwareUpdateVersion;
                        var fwUpdateFile = _webUpdate.FirmwareUpdateFile;

                        // PgaVersionList is read by position, so it must match FwVersionList's
                        // order.
                        var pgaVersionInstalled = PgaVersionList[printerIndex];
                        var pgaVersionToUpdate = _webUpdate.FirmwareUpdateVersionPGA;

                        // These numeric forms only choose the highlight colour below; the update
                        // decision itself goes through DoesFWNeedUpdating.
                        var fwVersionInstalledAsDbl = VersionAsDouble(fwVersionInstalled);
                        var fwVersionUpdateAsDbl = VersionAsDouble(fwVersionToUpdate);

                        _trace.LogMsg("Current FW Version: " + fwVersionInstalled + String.Format(" ({0})", pgaVersionInstalled));
                        _trace.LogMsg("Update FW Version: " + fwVersionToUpdate + String.Format(" ({0})", pgaVersionToUpdate));

                        // Do not update if the file name is empty (base case).
                        // Next, update if the fw version or pga version needs to be updated
                        if ((!String.IsNullOrEmpty(fwVersionToUpdate)) && (DoesFWNeedUpdating(fwVersionInstalled, fwVersionToUpdate) || (pgaVersionInstalled < pgaVersionToUpdate)))
                        {
                            UpdateMessage.Inlines.Add("\n");
                            UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("FWUpdateAvail") + "\n")));
                            UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1} ({2})\n", myStringHandler.GetString("CurrentVersion"), fwVersionInstalled, pgaVersionInstalled)));

                            // Only the part that is actually newer is shown in red: the firmware
                            // version here and the PGA number below.
                            if (fwVersionInstalledAsDbl < fwVersionUpdateAsDbl)
                            {
                                UpdateMessage.Inlines.Add(new Run(String.Format("{0}: ", myStringHandler.GetString("UpdateVersion"))));
                                UpdateMessage.Inlines.Add(new Run(String.Format("{0}", fwVersionToUpdate)) { Foreground = Brushes.Red });
                            }
                            else
                                UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}", myStringHandler.GetString("UpdateVersion"), fwVersionToUpdate)));

                            if (pgaVersionInstalled < pgaVersionToUpdate)
                                UpdateMessage.Inlines.Add(new Run(String.Format(" ({0})\n", pgaVersionToUpdate)) { Foreground = Brushes.Red });
                            else
                                UpdateMessage.Inlines.Add(new Run(String.Format(" ({0})\n", pgaVersionToUpdate)));

                            // The relative URI "FWChanges" is the key HandleHyperLinkClick
                            // switches on to show the firmware change details.
                            var link = new Hyperlink(new Run(String.Format("{0}", myStringHandler.GetString("FWChanges"))));
                            link.NavigateUri = new Uri("FWChanges", UriKind.Relative);
                            link.RequestNavigate += HandleHyperLinkClick;
                            UpdateMessage.Inlines.Add(link);
                            UpdateMessage.Inlines.Add("\n");

                            // The file name recorded here is what later makes UpdateFirmwareAndPga
                            // flash this printer.
                            fwUpdateNeeded = true;
                            if (FwUpdateFileList != null)
                                FwUpdateFileList.Add(fwUpdateFile);
                            else
                                _trace.LogError("FwUpdateFileList null!");
                        }
                        else
                        {
                            UpdateMessage.Inlines.Add("\n");
                            UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("FWUpToDate") + "\n")));
                            UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1} ({2})\n", myStringHandler.GetString("CurrentVersion"), fwVersionInstalled, pgaVersionInstalled)));

                            // An empty entry keeps FwUpdateFileList aligned with PrinterList and
                            // tells UpdateFirmwareAndPga to skip this printer.
                            if (FwUpdateFileList != null)
                                FwUpdateFileList.Add("");
                            else
                                _trace.LogError("FwUpdateFileList null!");
                        }

                        printerIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception getting firmware version " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the installed software version with the web version using System.Version,
        /// writes a section to UpdateMessage, and returns false if either string can't be parsed.
        /// </summary>
        private bool CheckForUpdate_SW(ref bool SWUpdateNeeded)
        {
            try
            {
                // System.Version needs at least major.minor, so a null, empty or single-number
                // SwCurrentVersion throws here and the whole check fails.
                var installedSwVersion = new Version(SwCurrentVersion);
                var updateSwVersion = new Version(_webUpdate.SoftwareUpdateVersion);

                _trace.LogMsg("Current SW Version: " + installedSwVersion.ToString());
                _trace.LogMsg("Update SW Version: " + updateSwVersion.ToString());

                // Under Version ordering an unset build counts as lower than zero, so web "1.2.0"
                // against installed "1.2" counts as newer.
                if (updateSwVersion.CompareTo(installedSwVersion) > 0)
                {
                    // SW update is required
                    UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("SWUpdateAvail") + "\n")));
                    UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("CurrentVersion"), installedSwVersion)));
                    UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("UpdateVersion"), updateSwVersion)));
                    var link = new Hyperlink(new Run(String.Format("{0}", myStringHandler.GetString("SWChanges"))));
                    link.NavigateUri = new Uri("SWChanges", UriKind.Relative);
                    link.RequestNavigate += HandleHyperLinkClick;
                    UpdateMessage.Inlines.Add(link);
                    UpdateMessage.Inlines.Add("\n");
                    SWUpdateNeeded = true;
                }
                else
                {
                    // SW Update is not required
                    UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("SWUpToDate") + "\n")));
                    UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("CurrentVersion"), installedSwVersion)));
                }
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception getting software version " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the installed printer driver version with the web version, adds its section to
        /// UpdateMessage, and returns false only on an exception.
        /// </summary>
        private bool CheckForUpdate_PrinterDriver(out bool printerDriverUpdateNeeded)
        {
            printerDriverUpdateNeeded = false;
            
            try
            {
                // An empty installed driver version skips the driver entirely: no text, no update,
                // and the check still succeeds.
                if (!String.IsNullOrEmpty(PrinterDriverCurrentVersion))
                {
                    var currentPrinterDriverVersion = new Version(PrinterDriverCurrentVersion);
                    // A web driver version that System.Version can't parse throws and fails the
                    // check even when the installed version is valid.
                    var updatePrinterDriverVersion = new Version(_webUpdate.PrinterDriverUpdateVersion);

                    _trace.LogMsg("Current Printer Driver Version: " + currentPrinterDriverVersion);
                    _trace.LogMsg("Update Printer Driver Version: " + updatePrinterDriverVersion);

                    if (updatePrinterDriverVersion.CompareTo(currentPrinterDriverVersion) > 0)
                    {
                        UpdateMessage.Inlines.Add("\n");
                        UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("PrinterDriverUpdateAvail") + "\n")));
                        UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("CurrentVersion"), PrinterDriverCurrentVersion)));
                        UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("UpdateVersion"), _webUpdate.PrinterDriverUpdateVersion)));
                        var link = new Hyperlink(new Run(String.Format("{0}", myStringHandler.GetString("PrinterDriverChanges"))));
                        link.NavigateUri = new Uri("PrinterDriverChanges", UriKind.Relative);
                        link.RequestNavigate += HandleHyperLinkClick;
                        UpdateMessage.Inlines.Add(link);

                        printerDriverUpdateNeeded = true;
                    }
                    else
                    {
                        UpdateMessage.Inlines.Add("\n");
                        UpdateMessage.Inlines.Add(new Bold(new Run(myStringHandler.GetString("PrinterDriverUpToDate") + "\n")));
                        UpdateMessage.Inlines.Add(new Run(String.Format("{0}: {1}\n", myStringHandler.GetString("CurrentVersion"), PrinterDriverCurrentVersion)));
                    }
                }
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception getting printer driver version " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares firmware versions through VersionAsDouble and logs the decision; because any
        /// unreadable string becomes 0, an unreadable installed version makes every readable update
        /// look newer.
        /// </summary>
        private bool DoesFWNeedUpdating(string currentVersion, string updateVersion)
        {
            var current = VersionAsDouble(currentVersion);
            var update = VersionAsDouble(updateVersion);

            if (update > current)
            {
                _trace.LogMsg(String.Format("FW Update needed.  Current={0}  Update={1}", current, update));
                return true;
            }
            _trace.LogMsg(String.Format("FW Update NOT needed.  Current={0}  Update={1}", current, update));
            return false;
        }

        /// <summary>
        /// Converts "major.minor" to major + minor/100, e.g. "2.15" gives 2.15 and "2.5" gives
        /// 2.05, so "2.5" sorts below "2.15"; parts after the second dot are ignored.
        /// </summary>
        private double VersionAsDouble(String fwVerString)
        {
            int major;
            int minor;
            try
            {
                // A null string, a non-numeric major part or similar failure is logged and yields
                // 0 rather than an exception.
                major = Convert.ToInt32(fwVerString.Split('.')[0]);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception getting Major version from " + fwVerString + "  " + ex.Message);
                return 0;
            }
            try
            {
                // A string with no dot, e.g. "3", has no element [1], so it also yields 0.
                minor = Convert.ToInt32(fwVerString.Split('.')[1]);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception getting Minor version from " + fwVerString + "  " + ex.Message);
                return 0;
            }
            // A minor of 100 or more carries into the integer part: "1.150" gives 2.5.
            return major + ((double)minor / 100);
        }

        /// <summary>
        /// Creates the folder if missing and logs either way; failures are logged and swallowed, so
        /// callers carry on and fail later if the folder is still absent.
        /// </summary>
        private void MyCreateDirectory(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    _trace.LogMsg("Create directory: " + directory);
                    Directory.CreateDirectory(directory);
                }
                else
                    _trace.LogMsg("Directory already exists: " + directory);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception creating directory: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes a leftover extraction folder with all its contents; errors are logged and
        /// swallowed.
        /// </summary>
        private void MyDeleteDirectory(string unzipDir, bool recursive)
        {
            try
            {
                if (Directory.Exists(unzipDir))
                {
                    _trace.LogMsg("Delete old " + unzipDir);
                    Directory.Delete(unzipDir, true);
                }
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception deleting folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the update worker: when the web software version is newer, downloads its zip to
        /// the temp folder, extracts it and records the MSI found in it in _softwareUpdatePath,
        /// leaving the install to RunWorkerCompleted.
        /// </summary>
        private void UpdateSoftware()
        {
            Version installedSwVersion;
            Version updateSwVersion;

            var newSoftwareFile = "";
            var unzipDir = "";

            try
            {
                // A version that can't be parsed ends the software step quietly, with a log entry
                // but no exception, so the run can still report success.
                installedSwVersion = new Version(SwCurrentVersion);
                updateSwVersion = new Version(_webUpdate.SoftwareUpdateVersion);
            }
            catch (Exception e)
            {
                _trace.LogError("Exception updating software: " + e.Message);
                return;
            }
            _trace.LogMsg("Checking SW Version");
            _trace.LogMsg("  Installed SW Version: " + installedSwVersion.ToString());
            _trace.LogMsg("  Update to SW: " + updateSwVersion.ToString());

            // Re-checks the versions here, so the software is only downloaded when the web version
            // is strictly newer.
            if (updateSwVersion.CompareTo(installedSwVersion) > 0)
            {
                using (var client = new WebClient())
                {
                    client.Proxy = WebRequest.GetSystemWebProxy();
                    backgroundWorkerRunUpdate.ReportProgress(20, myStringHandler.GetString("SWDownloadingUpdate"));
                    // The download address is UpdateLink with its file name swapped, e.g.
                    // ".../lx/update.xml" with "sw.zip" becomes ".../lx/sw.zip".
                    var swfileLocation = UpdateLink.Replace(Path.GetFileName(UpdateLink), _webUpdate.SoftwareUpdateFile);
                    // The zip goes straight into the temp folder under its web file name,
                    // replacing any earlier copy.
                    newSoftwareFile = Path.GetTempPath() + _webUpdate.SoftwareUpdateFile;
                    try
                    {
                        _trace.LogMsg("Downloading SW Update from: " + swfileLocation + " to: " + newSoftwareFile);
                        // Raising this flag releases the progress-bar worker, which counts up once
                        // a second until it is cleared after the download.
                        _fDownloading = true;
                        client.DownloadFile(swfileLocation, newSoftwareFile);
                        _fDownloading = false;
                    }
                    catch (Exception e)
                    {
                        _fDownloading = false;
                        _trace.LogError("Unable to download " + swfileLocation + " " + e.Message);
                        // Rethrows with a localized message holding the address; it surfaces as
                        // e.Error in RunWorkerCompleted and stops the run, although firmware and
                        // driver steps have already finished.
                        throw new Exception(myStringHandler.GetString("ErrUnableToDownload").Replace("%FILE%", swfileLocation));
                    }
                }

                //Unzip
                unzipDir = Path.GetDirectoryName(newSoftwareFile) + "\\" + Path.GetFileNameWithoutExtension(newSoftwareFile);
                // The extraction folder is the temp zip's name without its extension; deleting it
                // first keeps files from an earlier run out of the search for an MSI.
                if (File.Exists(newSoftwareFile))
                {
                    backgroundWorkerRunUpdate.ReportProgress(60, myStringHandler.GetString("SWExtractingUpdate"));
                    MyDeleteDirectory(unzipDir, true);
                    MyCreateDirectory(unzipDir);
                    try
                    {
                        _trace.LogMsg("Unzipping SW Update to " + unzipDir);
                        // FastZip does the extraction with an empty filter, so every entry is
                        // extracted.
                        using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(newSoftwareFile)))
                        {
                            FastZip fz = new FastZip();
                            fz.ExtractZip(newSoftwareFile, unzipDir, string.Empty);
                        }
                    }
                    catch (Exception e)
                    {
                        _trace.LogError("Exception: " + e.Message);
                        throw new Exception(myStringHandler.GetString("ErrUpdatingSW"));
                    }
                }

                // Scans only the top level of the extracted folder; when several files have an
                // "msi" extension, the last one listed wins.
                if (Directory.Exists(unzipDir))
                {
                    foreach (string thisFile in Directory.GetFiles(unzipDir))
                    {
                        if (Path.GetExtension(thisFile).ToLower().Contains("msi"))
                        {
                            _trace.LogMsg("Updating SW with " + thisFile);
                            backgroundWorkerRunUpdate.ReportProgress(70, myStringHandler.GetString("SWRunningUpdate"));
                            // Setting this path is what makes RunWorkerCompleted run msiexec once
                            // the worker has finished.
                            _softwareUpdatePath = thisFile;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the update worker: when the web driver version is newer, downloads and extracts
        /// the driver zip and installs every top-level .inf file found against the web's hardware
        /// ID, throwing a localized exception on any failure.
        /// </summary>
        private void UpdatePrinterDriver()
        {
            var newPrinterDriverFile = "";
            var unzipDir = "";
            Version currentPrinterDriverVersion;
            Version updatePrinterDriverVersion;

            try
            {
                // With no installed driver version given, this parse throws and the driver step is
                // skipped without error.
                currentPrinterDriverVersion = new Version(PrinterDriverCurrentVersion);
                updatePrinterDriverVersion = new Version(_webUpdate.PrinterDriverUpdateVersion);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception updating printer driver: " + ex.Message);
                return;
            }

            _trace.LogMsg("Checking Printer Driver Version");
            _trace.LogMsg("  Installed Printer Driver Version: " + currentPrinterDriverVersion);
            _trace.LogMsg("  Update to Printer Driver: " + updatePrinterDriverVersion);

            if (updatePrinterDriverVersion.CompareTo(currentPrinterDriverVersion) > 0)
            {
                using (var client = new WebClient())
                {
                    client.Proxy = WebRequest.GetSystemWebProxy();
                    backgroundWorkerRunUpdate.ReportProgress(20, myStringHandler.GetString("DriverDownloadingUpdate"));
                    // The address is built like the software download, by swapping UpdateLink's
                    // file name for the driver zip's name.
                    var driverFileLocation = UpdateLink.Replace(Path.GetFileName(UpdateLink), _webUpdate.PrinterDriverUpdateFile);
                    newPrinterDriverFile = Path.GetTempPath() + _webUpdate.PrinterDriverUpdateFile;
                    try
                    {
                        _trace.LogMsg("Downloading Printer Driver Update from: " + driverFileLocation + " to: " + newPrinterDriverFile);
                        client.DownloadFile(driverFileLocation, newPrinterDriverFile);
                    }
                    catch (Exception e)
                    {
                        _trace.LogError("Unable to download " + driverFileLocation + " " + e.Message);
                        throw new Exception(myStringHandler.GetString("ErrUnableToDownload").Replace("%FILE%", driverFileLocation));
                    }
                }

                unzipDir = Path.GetDirectoryName(newPrinterDriverFile) + "\\" + Path.GetFileNameWithoutExtension(newPrinterDriverFile);
                // Clears and recreates the extraction folder so only files from this download are
                // scanned for .inf files.
                if (File.Exists(newPrinterDriverFile))
                {
                    backgroundWorkerRunUpdate.ReportProgress(60, myStringHandler.GetString("DriverExtractingUpdate"));
                    MyDeleteDirectory(unzipDir, true);
                    MyCreateDirectory(unzipDir);
                    try
                    {
                        _trace.LogMsg("Unzipping Printer Driver Update to " + unzipDir);
                        using (var zipInputStream = new ZipInputStream(File.OpenRead(newPrinterDriverFile)))
                        {
                            var fz = new FastZip();
                            fz.ExtractZip(newPrinterDriverFile, unzipDir, string.Empty);
                        }
                    }
                    catch (Exception e)
                    {
                        _trace.LogError("Exception unzipping printer driver: " + e.Message);
                        throw new Exception(myStringHandler.GetString("ErrUpdatingPrinterDriver"));
                    }
                }

                if (Directory.Exists(unzipDir))
                {
                    foreach (var thisFile in Directory.GetFiles(unzipDir))
                    {
                        var ext = Path.GetExtension(thisFile);
                        // Each matching .inf file is installed in turn; the first one that fails
                        // stops the whole run through the thrown exception.
                        if (ext != null && ext.ToLower().Contains("inf"))
                        {
                            backgroundWorkerRunUpdate.ReportProgress(70, myStringHandler.GetString("DriverRunningUpdate"));
                            if (!UpdateDriver(_webUpdate.PrinterDriverInfID, thisFile))
                                throw new Exception(myStringHandler.GetString("ErrUpdatingPrinterDriver"));
                            backgroundWorkerRunUpdate.ReportProgress(90, myStringHandler.GetString("UpdateComplete"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls the plugin's UpdateDriver until it returns 1; with tryCount starting at 3 and
        /// tested before its decrement, that is up to four attempts in a row with no pause between
        /// them.
        /// </summary>
        private bool UpdateDriver(string sHwID, string sInfFile)
        {
            var fRet = false;

            _trace.LogMsg(String.Format("UpdateDriver: {0}  {1}", sHwID, sInfFile));
                
            var tryCount = 3;
            // Set before trying, so a failed install still leads to the reboot prompt after the
            // run.
            _fDriverUpdated = true;
            while (true)
            {
                var result = TorlafenPlugin.UpdateDriver(sHwID, sInfFile);
                if (result == 1)
                {
                    fRet = true;
                    _trace.LogMsg("UpdateDriver success.");
                    break;
                }
                    
                // tryCount goes 3, 2, 1, 0 after the first three failures, and the fourth failure
                // sees 0 and stops.
                if (tryCount-- <= 0)
                {
                    _trace.LogError("UpdateDriver FAILED.");
                    break;
                }

                _trace.LogError("Update driver error: " + result.ToString());
            }
            return fRet;
        }

        /// <summary>
        /// Runs first on the update worker: downloads the firmware zip once, then for each printer
        /// with a file entry sends PGA (.brn) files when its PGA is older and firmware (.fzp) files
        /// when its firmware is older.
        /// </summary>
        private void UpdateFirmwareAndPga()
        {
            var printerIndex = 0;
            string unzipDir;

            var fwUpdateVersion = _webUpdate.FirmwareUpdateVersion;
            var pgaVersionThisFile = _webUpdate.FirmwareUpdateVersionPGA;

            // Without a web firmware version nothing is downloaded or sent.
            if (String.IsNullOrEmpty(fwUpdateVersion))
            {
                _trace.LogMsg("No update FW version - can't update");
                return;
            }

            // Only one zip is fetched, the first non-empty name in FwUpdateFileList; every printer
            // needing an update gets files from that folder, which works because CheckForUpdate_FW
            // stores the same web file name for each of them.
            if (DownloadAndUnzipFirmware(out unzipDir))
            {
                int startProgress;
                int finalProgress;
                int secondsToUpdate;

                // printerIndex advances for every entry, empty or not, keeping FwUpdateFileList,
                // FwVersionList, PgaVersionList and PrinterList aligned.
                foreach (var fwUpdateFile in FwUpdateFileList)
                {
                    // only update FW and PGA if file name exists
                    if (!String.IsNullOrEmpty(fwUpdateFile))
                    {
                        // The installed versions are read again here so the PGA and firmware
                        // decisions are made per printer.
                        var instFwVer = FwVersionList[printerIndex];
                        var instPgaVer = PgaVersionList[printerIndex];

                        // When both parts are outdated the PGA pass fills 15 to 75 percent over
                        // about 45 seconds and the firmware pass 75 to 95; PGA alone fills 15 to
                        // 95.
                        if (instPgaVer < pgaVersionThisFile)
                        {
                            startProgress = 15;
                            secondsToUpdate = 45;
                            // PGA (brn) files are sent first; leave room for fzp files if FW needs updating too.
                            if (DoesFWNeedUpdating(instFwVer, fwUpdateVersion))
                                finalProgress = 75;
                            else
                                finalProgress = 95;

                            // Every top-level file with a "brn" extension is sent to this printer,
                            // in the order the folder lists them.
                            foreach (string thisFile in Directory.GetFiles(unzipDir))
                            {
                                var ext = Path.GetExtension(thisFile);
                                if (ext != null && ext.ToLower().Contains("brn"))
                                {
                                    _trace.LogMsg("Sending PGA Update file(s) " + thisFile);
                                    if (!SendFWUpdate(thisFile, PrinterList[printerIndex], "PGA " + pgaVersionThisFile, startProgress, finalProgress, secondsToUpdate))
                                        throw new Exception(myStringHandler.GetString("ErrUpdatingFW"));
                                }
                            }
                        }

                        // Repeats the DoesFWNeedUpdating test so a printer that only needed a
                        // newer PGA gets no firmware files.
                        if (DoesFWNeedUpdating(instFwVer, fwUpdateVersion))
                        {
                            foreach (string thisFile in Directory.GetFiles(unzipDir))
                            {
                                // The start point hinges on whether a PGA pass ran first for this
                                // printer, so the bar continues where that pass stopped.
                                if (instPgaVer < pgaVersionThisFile)
                                    startProgress = 75;
                                else
                                    startProgress = 15;

                                finalProgress = 95;
                                secondsToUpdate = 15;

                                var ext = Path.GetExtension(thisFile);
                                if (ext != null && ext.ToLower().Contains("fzp"))
                                {
                                    _trace.LogMsg("Sending FW Update file(s) " + thisFile);
                                    if (!SendFWUpdate(thisFile, PrinterList[printerIndex], fwUpdateVersion, startProgress, finalProgress, secondsToUpdate))
                                        throw new Exception(myStringHandler.GetString("ErrUpdatingFW"));
                                }
                            }
                        }
                    }
                    printerIndex++;
                }
            }
        }

        /// <summary>
        /// Installs the MSI silently through msiexec and waits up to about two minutes; true only
        /// when the process exits in time with code 0 or 3010.
        /// </summary>
        private bool SendSWUpdate(string file)
        {
            var myProcessStart = new ProcessStartInfo();
            myProcessStart.FileName = "msiexec.exe";
            myProcessStart.Arguments = "/i \"" + file + "\" /quiet /norestart";   // no restart so we can verify installation success
            myProcessStart.CreateNoWindow = true;
            myProcessStart.UseShellExecute = true;

            // Major version 6 or higher means Windows Vista or later, where the "runas" verb with
            // shell execute asks for elevation.
            if(Environment.OSVersion.Version.Major >= 6)
            {
                myProcessStart.Verb = "runas";  // need for windows 7/8/10.
                _trace.LogMsg("Verb = runas");
            }

            try
            {
                _trace.LogMsg("Process.Start.  Arguments = " + myProcessStart.Arguments);
                // A refused elevation prompt or a missing file throws here and is logged, giving
                // false.
                var myProcess = Process.Start(myProcessStart);
                _trace.LogMsg("ProcessID: " + myProcess.Id);

                // msiexec exits with 0 on success, 3010 on success that needs a reboot
                return MyWaitForExit(myProcess) && (myProcess.ExitCode == 0 || myProcess.ExitCode == 3010);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception running update " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Starts the given program with arguments and waits for it; true means it exited within
        /// the timeout, whatever its exit code.
        /// </summary>
        private bool UpdateInkLevels(string appPath, string args)
        {
            var myProcessStart = new ProcessStartInfo();
            myProcessStart.FileName = appPath;
            myProcessStart.Arguments = args;
            myProcessStart.CreateNoWindow = true;
            myProcessStart.UseShellExecute = true;

            try
            {
                _trace.LogMsg("Process.Start.  Arguments = " + myProcessStart.Arguments);
                var myProcess = Process.Start(myProcessStart);
                _trace.LogMsg("ProcessID: " + myProcess.Id);

                return MyWaitForExit(myProcess);
            }
            catch (Exception ex)
            {
                _trace.LogError("Exception running update " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Polls the process once a second on the calling thread, nudging the progress bar by 2
        /// each time, and gives up after roughly 122 seconds.
        /// </summary>
        private bool MyWaitForExit(Process myProcess)
        {
            _trace.LogMsg("WaitForExit");
            // While set, closing the window is refused; it is cleared on both the timeout and the
            // normal exit path.
            _fUpdating = true;
            var progress = (int)UpdateProgressBar.Value;

            var delayCount = 0;
            while (!myProcess.HasExited)
            {
                _trace.LogMsg("Process still running");
                // The bar grows by 2 only while at 98 or below, e.g. from 95 it goes 97, 99 and
                // then stays at 99.
                if (progress <= 98)
                    progress += 2;
                UpdateProgressBar.Value = progress;
                myProcess.Refresh();
                Thread.Sleep(1000);

                // delayCount is tested before its increment, so the timeout fires on the 122nd
                // pass, after about 122 one-second sleeps.
                if ((delayCount++) > 120) // wait max 2 minutes
                {
                    _trace.LogError("Timed out waiting for installation");
                    _fUpdating = false;
                    return false;
                }
            }
            _fUpdating = false;

            _trace.LogMsg("Process Exit Code: " + myProcess.ExitCode);
            _trace.LogMsg("WaitForExit complete...");
            return true;
        }

        /// <summary>
        /// Sends one firmware or PGA file to the named printer as raw print data, then advances the
        /// progress bar from startProgress to finalProgress over about secondsToUpdate seconds; it
        /// always returns true, and failures surface only as exceptions.
        /// </summary>
        private bool SendFWUpdate(string file, string myPrinter, string version,
            int startProgress, int finalProgress, int secondsToUpdate)
        {
            var myPrinterclass = new PrintLabel {sFile = file};

            backgroundWorkerRunUpdate.ReportProgress(startProgress, myPrinter + " - " + version);
            myPrinterclass.sPrinter = myPrinter;
            // PrintRawFile uses sFile and sPrinter, so both must be set before this call.
            myPrinterclass.PrintRawFile();
            // A fixed two-second pause after sending, before the timed progress loop starts.
            Thread.Sleep(2000);

            double progress = startProgress;
            // Step per second, e.g. 15 to 75 over 45 seconds gives 60/45 ≈ 1.33, so the loop runs
            // about 45 times.
            var step = (finalProgress - progress)/secondsToUpdate;

            // need 30-40 seconds with brn file, 10-15 seconds with fzp file
            while (progress < finalProgress)
            {
                Thread.Sleep(1000);
                backgroundWorkerRunUpdate.ReportProgress((int)progress, myStringHandler.GetString("FWRunningUpdate"));
                progress += step;
            }
            return true;
        }

        /// <summary>
        /// Downloads and extracts the first non-empty file named in FwUpdateFileList and returns
        /// its extraction folder; false only when every entry is empty, and download or extraction
        /// failures throw.
        /// </summary>
        private bool DownloadAndUnzipFirmware(out string unzipDir)
        {
            var fRet = false;
            unzipDir = "";

            // The loop ends after the first non-empty name, so later entries are never downloaded.
            foreach(var updateFileName in FwUpdateFileList)
            {
                if (!String.IsNullOrEmpty(updateFileName))
                {
                    var fwFile = Path.GetTempPath() + updateFileName;
                    // The extraction folder is the temp path plus the zip name without its
                    // extension, e.g. "fw123.zip" unpacks to "fw123" in the temp folder.
                    unzipDir = Path.GetDirectoryName(fwFile) + "\\" + Path.GetFileNameWithoutExtension(fwFile);
                    
                    // Removing the old folder before downloading keeps leftover .brn or .fzp files
                    // from an earlier run from being sent.
                    MyDeleteDirectory(unzipDir, true);
                    using (var client = new WebClient())
                    {
                        client.Proxy = WebRequest.GetSystemWebProxy();
                        backgroundWorkerRunUpdate.ReportProgress(5, myStringHandler.GetString("FWDownloadingUpdate"));
                        // The firmware address is built by swapping UpdateLink's file name for the
                        // firmware file name.
                        var fwfileLocation = UpdateLink.Replace(Path.GetFileName(UpdateLink), updateFileName);
                        try
                        {
                            _trace.LogMsg("Downloading FW Update from: " + fwfileLocation + " to: " + fwFile);
                            client.DownloadFile(fwfileLocation, fwFile);
                        }
                        catch (Exception e)
                        {
                            _trace.LogError("Unable to download " + fwfileLocation
                                + " Exception: " + e.Message);
                            throw new Exception(myStringHandler.GetString("ErrUnableToDownload").Replace("%FILE%", fwfileLocation));
                        }
                    }

                    //Unzip
                    if (File.Exists(fwFile))
                    {
                        backgroundWorkerRunUpdate.ReportProgress(10, myStringHandler.GetString("FWExtractingUpdate"));
                        MyCreateDirectory(unzipDir);
                        try
                        {
                            _trace.LogMsg("Unzipping FW Update to " + unzipDir);
                            using (var zipInputStream = new ZipInputStream(File.OpenRead(fwFile)))
                            {
                                var fz = new FastZip();
                                fz.ExtractZip(fwFile, unzipDir, string.Empty);
                            }
                        }
                        catch (Exception e)
                        {
                            _trace.LogError("Exception unzipping FW update: " + e.Message);
                            throw new Exception(myStringHandler.GetString("ErrUpdatingFW"));
                        }
                    }
                    // Success is reported once the download did not throw, even when File.Exists
                    // found no file to extract.
                    fRet = true;
                    break;
                }
            }
            return fRet;
        }

        /// <summary>
        /// Drives the bar during the software download: waits, polling every 100 ms, for
        /// _fDownloading to go true, then reports 20, 21 and so on once a second up to 99 until the
        /// flag clears; only UpdateSoftware sets the flag.
        /// </summary>
        void backgroundWorkerProgressBar_DoWork(object sender, DoWorkEventArgs e)
        {
            var progress = 20;

            // Checked before the download begins, so this loop holds the worker until
            // UpdateSoftware raises the flag.
            while (!_fDownloading)   // wait until a download starts
                Thread.Sleep(100);

            // Each pass reports the current value and then adds 1, so after 79 seconds it stays at
            // 99.
            while (_fDownloading)   // count the progress bar up while downloading
            {
                backgroundWorkerProgressBar.ReportProgress(progress);
                if(progress < 99)
                    progress++;

                Thread.Sleep(1000);
            }
        }

        void backgroundWorkerProgressBar_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// The order matters: firmware first, then driver, then software. An exception in any step
        /// skips the later ones and is passed to RunWorkerCompleted as e.Error.
        /// </summary>
        void backgroundWorkerRunUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            // this runs on a worker thread
            _trace.LogMsg("Starting Update");

            // need to do this again - because we are on a different thread and the default is English
            SetCulture();

            // ReportProgress runs the ProgressChanged handler on the UI thread, which also shows
            // the text passed as user state.
            backgroundWorkerRunUpdate.ReportProgress(10, myStringHandler.GetString("StartingUpdate"));
            // Reset per run so the reboot prompt only follows a driver install attempted in this
            // run.
            _fDriverUpdated = false;
            // Firmware is sent to the printers while the driver currently installed is still in
            // place.
            UpdateFirmwareAndPga();
            UpdatePrinterDriver();
            UpdateSoftware();     // this one should be called last
            _trace.LogMsg("Background worker completed");
        }

        /// <summary>
        /// UserState must be a string here; every ReportProgress call on the update worker passes
        /// localized text as its second argument.
        /// </summary>
        void backgroundWorkerRunUpdate_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgressBar.Value = e.ProgressPercentage;
            UpdateProgressBarText.Text = (string)e.UserState;
        }

        /// <summary>
        /// Runs on the UI thread once the worker ends: installs any staged MSI, shows the result,
        /// may offer a reboot or launch RunAfter, and closes the window.
        /// </summary>
        void backgroundWorkerRunUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var swUpdateError = false;
            // Cleared only by PostDriverInstallPrompt when the user chooses to reboot, so RunAfter
            // is not started before a restart.
            var launchApp = true;
            // SW is updated by a call to msiexec.  We must wait until it is finished.
            if (!String.IsNullOrEmpty(_softwareUpdatePath))
            {
                // msiexec runs here rather than in the worker, and MyWaitForExit blocks this
                // handler until it exits or times out.
                if (!SendSWUpdate(_softwareUpdatePath))
                {
                    swUpdateError = true;
                    Cursor = null;
                    var messageBox = new FormMessageBox(myStringHandler.GetString("ErrUpdatingSW"),
                        "",
                        myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox.Owner = this;
                    messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox.ShowDialog();
                }
            }

            // The final text is chosen by priority: a failed MSI install first, then a worker
            // exception, then success.
            Cursor = null;
            UpdateProgressBar.IsEnabled = false;
            UpdateProgressBarText.Text = "";
            UpdateProgressBar.Value = 100;
            if (swUpdateError)
                UpdateMessage.Text = UpdateProgressBarText.Text = myStringHandler.GetString("ErrUpdatingSW");
            else if (e.Error != null)
                UpdateMessage.Text = UpdateProgressBarText.Text = e.Error.Message;
            else
                UpdateMessage.Text = UpdateProgressBarText.Text = myStringHandler.GetString("UpdateComplete");
            Topmost = false;

            // A worker error still leads to the reboot prompt when a driver install was tried,
            // using the error text as its opening line.
            if (e.Error != null)
            {
                _trace.LogError("Completion error. " + e.Error.Message);
                // With a driver install tried, the reboot question replaces the plain message box.
                if (_fDriverUpdated)
                    PostDriverInstallPrompt(e.Error.Message, ref launchApp);
                else
                {
                    var messageBox = new FormMessageBox(e.Error.Message, "", myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox.Owner = this;
                    messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox.ShowDialog();
                }
            }
            else if (!swUpdateError)
            {
                // if we got here SW/FW/drivers were updated
                _trace.LogMsg("Update Complete.");

                if (_fDriverUpdated)
                    PostDriverInstallPrompt(myStringHandler.GetString("UpdateComplete"), ref launchApp);
                else
                {
                    var messageBox = new FormMessageBox(
                        String.Format("\n\n{0}\n{1}\n\n", myStringHandler.GetString("UpdateComplete"),
                        myStringHandler.GetString("SoftwareRestart")), "", myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox.Owner = this;
                    messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox.ShowDialog();
                }
            }

            // With launchApp still true, RunAfter is started before closing.
            if (launchApp)
                LaunchApp();

            // Shut down and wait for the next polling cycle
            _trace.LogMsg("Shutting down...");
            // Close goes through MainWindow_OnClosing, which allows it because _fUpdating is false
            // once MyWaitForExit returns.
            Close();
        }

        /// <summary>
        /// Runs RunAfter twice: first with "REGISTER_INI_VALUES", waiting for it to exit, then a
        /// plain start left running; any failure is logged and ignored.
        /// </summary>
        private void LaunchApp()
        {
            if (!String.IsNullOrEmpty(RunAfter))
            {
                try
                {
                    _trace.LogMsg("Starting Process to update ink levels if needed: " + RunAfter);
                    // The wait here uses the same two-minute timeout as the MSI install, and its
                    // result is not checked.
                    UpdateInkLevels(RunAfter, "REGISTER_INI_VALUES");
                    _trace.LogMsg("Starting Process: " + RunAfter);
                    // Started without arguments and without waiting, so this window closes while
                    // the application keeps running.
                    Process.Start(RunAfter);
                }
                catch (Exception ex)
                {
                    _trace.LogError("Exception launching app.  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Post a message to the user to reboot.  On yes, update AND reboot.
        /// On no, update and launch the host app.
        /// </summary>
        /// <param name="installResultMsg">Text to prepend to the string informing the user of the need to reboot</param>
        private void PostDriverInstallPrompt(string installResultMsg, ref bool runAfterHostApp)
        {
            // Only a Yes answer changes anything; on No the caller keeps runAfterHostApp true and
            // LaunchApp runs as usual.
            if(new FormMessageBox(String.Format("\n\n{0}\n\n{1}\n\n",
                                             installResultMsg, myStringHandler.GetString("RebootQuestion")), "", myStringHandler.GetString("Yes"), MessageBoxResult.Yes, 
                                             myStringHandler.GetString("No"), MessageBoxResult.No) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog() == MessageBoxResult.Yes)
            {
                // Prevents RunAfter from being launched now, since the machine is about to
                // restart.
                runAfterHostApp = false;
                // RunOnce makes Windows start RunAfter once at the next logon and then remove the
                // value.
                if (!String.IsNullOrEmpty(RunAfter))
                    AddApplicationToRunOnce("SWFWUpdater", RunAfter);

                // Even though the drivers are installed, Windows does not actually recognize the printer yet.
                // So we can't update the ink yet.
                // What we can do is call the RunAfter app.  We'll pass a flag to not update the ink.  
                // Then, on the reboot, it will recognize the printer and will update the Ink.
                _trace.LogMsg("Calling app to update ink levels if needed");
                UpdateInkLevels(RunAfter, "REGISTER_INI_VALUES");

                _trace.LogMsg("Rebooting after driver update - per user request");
                // "-r -t 00" asks Windows to restart with no delay.
                Process.Start("shutdown.exe", "-r -t 00");
            }
        }

        /// <summary>
        /// Adds a value under the current user's RunOnce key unless a value whose name contains
        /// valueName is already there, so repeated calls don't register it twice.
        /// </summary>
        public void AddApplicationToRunOnce(string valueName, string runApplicationPath)
        {
            // This first open is read-only and only lists the value names.
            var valueNames = Registry.CurrentUser.OpenSubKey(runOnceKeyPath).GetValueNames();

            var fRunKeyFound = false;
            foreach (var value in valueNames)
            {
                // A substring match, so e.g. an existing "SWFWUpdater2" also counts as already
                // registered.
                if (value.Contains(valueName))
                {
                    fRunKeyFound = true;
                }
            }
            if (!fRunKeyFound)
            {
                // Reopened writable to store the command; HKCU needs no elevation for this.
                Registry.CurrentUser.OpenSubKey(runOnceKeyPath, true).SetValue(valueName, runApplicationPath);
            }
        }

        /// <summary>
        /// RunOnce entries are run once at the next logon, after which Windows deletes them.
        /// </summary>
        private const string runOnceKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce";

        /// <summary>
        /// Sets the calling thread's UI culture from LanguageIn; CurrentUICulture is per thread, so
        /// the worker calls this again before it reports any text.
        /// </summary>
        private void SetCulture()
        {
            // Only eight languages are mapped; e.g. LanguageIn 7 gives zh-CHS and 9 gives zh-tw.
            if (LanguageIn == (short)Languages.ChineseSimp)
            {
                Thread.CurrentThread.CurrentUICulture = m_ChineseCulture;
            }
            else if (LanguageIn == (short)Languages.ChineseTrad)
            {
                Thread.CurrentThread.CurrentUICulture = m_ChineseTradCulture;
            }
            else if (LanguageIn == (short)Languages.French)
            {
                Thread.CurrentThread.CurrentUICulture = m_FrenchCulture;
            }
            else if (LanguageIn == (short)Languages.German)
            {
                Thread.CurrentThread.CurrentUICulture = m_GermanCulture;
            }
            else if (LanguageIn == (short)Languages.Italian)
            {
                Thread.CurrentThread.CurrentUICulture = m_ItalianCulture;
            }
            else if (LanguageIn == (short)Languages.Japanese)
            {
                Thread.CurrentThread.CurrentUICulture = m_JapaneseCulture;
            }
            else if (LanguageIn == (short)Languages.Korean)
            {
                Thread.CurrentThread.CurrentUICulture = m_KoreanCulture;
            }
            else if (LanguageIn == (short)Languages.Spanish)
            {
                Thread.CurrentThread.CurrentUICulture = m_SpanishCulture;
            }
            else
            {
                // English, Unknown and any value outside the mapped ones all land here on en-US.
                Thread.CurrentThread.CurrentUICulture = m_EnglishCulture;
            }
        }

        /// <summary>
        /// Before any update, checks that the printer reports a status, trying up to four times; on
        /// success hides the button and starts both workers, otherwise shows the no-status message.
        /// </summary>
        private void UpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            var RetryCommunication = 4;

            var printerCommunicating = false;
            // The post-decrement runs the body with 4, 3, 2 and 1, so four checks with a 50 ms
            // pause after each failure.
            while (RetryCommunication-- > 0)
            {
                printerCommunicating = PrinterList.Count == 0 || IsPrinterCommunicating(PrinterList[0]);   // no printer given: nothing is sent to one
                if (printerCommunicating)
                    break;
                Thread.Sleep(50);
            }
            
            if (printerCommunicating)
            {
                Topmost = false;
                UpdateButton.Visibility = Visibility.Hidden;
                UpdateProgressBar.IsEnabled = true;
                UpdateProgressBar.Visibility = Visibility.Visible;
                Cursor = null;

                // The progress worker starts first so it is already waiting when the update
                // worker's software download raises _fDownloading.
                backgroundWorkerProgressBar.RunWorkerAsync();
                backgroundWorkerRunUpdate.RunWorkerAsync();
            }
            else
            {
                // Nothing is started; the window stays open with the Update button still visible
                // so the user can try again.
                var messageBox = new FormMessageBox(myStringHandler.GetString("LX500ErrorNoStatus"), "", myStringHandler.GetString("OK"), MessageBoxResult.OK);
                messageBox.Owner = this;
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messageBox.ShowDialog();
            }
        }

        /// <summary>
        /// Communication means the printer singleton's GetStatus returns anything other than
        /// NoStatus.
        /// </summary>
        private bool IsPrinterCommunicating(string printerName)
        {
            return LX500.Instance.GetStatus() != LX500Error.NoStatus;
        }

        /// <summary>
        /// Shows the change details for the link clicked, keyed by the relative URI each check
        /// method set; an unknown key shows nothing.
        /// </summary>
        private void HandleHyperLinkClick(object sender, RequestNavigateEventArgs e)
        {
            Topmost = false;
            // The keys must match the URIs built in CheckForUpdate_SW, CheckForUpdate_FW and
            // CheckForUpdate_PrinterDriver exactly.
            switch (e.Uri.ToString())
            {
                case "SWChanges":
                    _trace.LogMsg("SWChanges");
                    var messageBox1 = new FormMessageBox(_webUpdate.SoftwareUpdateDetails, myStringHandler.GetString("SWUpdateChanges"), myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox1.Owner = this;
                    messageBox1.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox1.ShowDialog();
                    break;
                case "FWChanges":
                    _trace.LogMsg("FWChanges");
                    var messageBox2 = new FormMessageBox(_webUpdate.FirmwareUpdateDetails, myStringHandler.GetString("FWUpdateChanges"), myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox2.Owner = this;
                    messageBox2.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox2.ShowDialog();
                    break;
                case "PrinterDriverChanges":
                    _trace.LogMsg("PrinterDriverChanges");
                    var messageBox4 = new FormMessageBox(_webUpdate.PrinterDriverUpdateDetails, myStringHandler.GetString("PrinterDriverChanges"), myStringHandler.GetString("OK"), MessageBoxResult.OK);
                    messageBox4.Owner = this;
                    messageBox4.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    messageBox4.ShowDialog();
                    break;
            }
            // Restored after the dialog closes, so the window is topmost again even if it was not
            // before the click.
            Topmost = true;
            _trace.LogMsg("HyperLinkClicked");
        }

        /// <summary>
        /// Cancels any close while MyWaitForExit is running, e.g. during the MSI install; otherwise
        /// it only logs the close.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (_fUpdating)
            {
                _trace.LogMsg("Form Closing request denied during update");
                e.Cancel = true;
                return;
            }
            _trace.LogMsg("Form Closing - ###########################################################################");
        }
    }
}
