// Stand-in for the printer's raw print path (a device that is not on this machine):
// the folder %TEMP%\<printer name> receives the file in the printer's place.
using System.IO;

namespace SWFWUpdater
{
    public class PrintLabel
    {
        public string sFile { get; set; }
        public string sPrinter { get; set; }

        public void PrintRawFile()
        {
            var printerDir = Path.Combine(Path.GetTempPath(), sPrinter);
            Directory.CreateDirectory(printerDir);
            File.Copy(sFile, Path.Combine(printerDir, Path.GetFileName(sFile)), true);
        }
    }
}
