// Stand-in for the printer's status interface (a device that is not on this machine):
// the printer always answers.
namespace SWFWUpdater
{
    public enum LX500Error
    {
        NoStatus,
        Ready
    }

    public class LX500
    {
        private static readonly LX500 _instance = new LX500();

        public static LX500 Instance
        {
            get { return _instance; }
        }

        public LX500Error GetStatus()
        {
            return LX500Error.Ready;
        }
    }
}
