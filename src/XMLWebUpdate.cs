/*
 * Refresh downloads the update description from the link, going through the system proxy. It then
 * copies each child element it expects from the root into a property. A missing element yields ""
 * or 0, and the properties stay null or 0 until Refresh first gets past the download.
 */
using System.Net;
using System.Xml.Linq;

namespace SWFWUpdater
{
    /// <summary>
    /// The update description on the update site: one element per member, under the member's name,
    /// in a root element SWFWUpdate. The packages that it names lie beside it.
    /// </summary>
    public class XMLWebUpdate
    {
        private readonly string _updateLink;

        public string SoftwareUpdateVersion { get; private set; }
        public string SoftwareUpdateFile { get; private set; }
        public string SoftwareUpdateDetails { get; private set; }
        public string FirmwareUpdateVersion { get; private set; }
        public int FirmwareUpdateVersionPGA { get; private set; }
        public string FirmwareUpdateFile { get; private set; }
        public string FirmwareUpdateDetails { get; private set; }
        public string PrinterDriverUpdateVersion { get; private set; }
        public string PrinterDriverUpdateFile { get; private set; }
        public string PrinterDriverUpdateDetails { get; private set; }
        public string PrinterDriverInfID { get; private set; }

        public XMLWebUpdate(string updateLink)
        {
            _updateLink = updateLink;
        }

        /// <summary>
        /// Downloads and reads the description; a download or XML error is thrown.
        /// </summary>
        public void Refresh()
        {
            XElement root;
            using (var client = new WebClient())
            {
                // Uses the machine's configured proxy, so requests follow the system proxy
                // settings.
                client.Proxy = WebRequest.GetSystemWebProxy();
                // The stream and the client are both disposed before any element is read, because
                // the whole document is already loaded into memory.
                using (var stream = client.OpenRead(_updateLink))
                    root = XDocument.Load(stream).Root;
            }

            // Casting a missing element to string gives null, so ?? turns it into "". Names match
            // only direct children of the root and are case-sensitive, and the root's own name is
            // never checked.
            SoftwareUpdateVersion = (string)root.Element("SoftwareUpdateVersion") ?? "";
            SoftwareUpdateFile = (string)root.Element("SoftwareUpdateFile") ?? "";
            SoftwareUpdateDetails = (string)root.Element("SoftwareUpdateDetails") ?? "";
            FirmwareUpdateVersion = (string)root.Element("FirmwareUpdateVersion") ?? "";
            // The int? cast gives null for a missing element, so the property becomes 0. Text that
            // is not an integer throws here, after the four properties above have already been
            // replaced.
            FirmwareUpdateVersionPGA = (int?)root.Element("FirmwareUpdateVersionPGA") ?? 0;
            FirmwareUpdateFile = (string)root.Element("FirmwareUpdateFile") ?? "";
            FirmwareUpdateDetails = (string)root.Element("FirmwareUpdateDetails") ?? "";
            PrinterDriverUpdateVersion = (string)root.Element("PrinterDriverUpdateVersion") ?? "";
            PrinterDriverUpdateFile = (string)root.Element("PrinterDriverUpdateFile") ?? "";
            PrinterDriverUpdateDetails = (string)root.Element("PrinterDriverUpdateDetails") ?? "";
            PrinterDriverInfID = (string)root.Element("PrinterDriverInfID") ?? "";
        }
    }
}
