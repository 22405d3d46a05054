/*
 * A process-wide singleton around a ResourceManager. ResManager must be assigned before GetString
 * is called, and each lookup uses the calling thread's current UI culture.
 */
using System.Resources;

namespace SWFWUpdater
{
    /// <summary>
    /// The program's texts, in the calling thread's CurrentUICulture.
    /// </summary>
    public class StringHandlerST
    {
        private static readonly StringHandlerST _instance = new StringHandlerST();

        public static StringHandlerST Instance
        {
            get { return _instance; }
        }

        public ResourceManager ResManager { get; set; }

        private StringHandlerST()
        {
        }

        public string GetString(string name)
        {
            return ResManager.GetString(name);
        }
    }
}
