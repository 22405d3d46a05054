// Stand-in for the host's printer driver installer (not on this machine):
// it installs nothing, and answers 1 (success) when the .inf file exists, else 0.
using System.IO;

namespace SWFWUpdater
{
    public static class TorlafenPlugin
    {
        public static int UpdateDriver(string hardwareId, string infFile)
        {
            return File.Exists(infFile) ? 1 : 0;
        }
    }
}
