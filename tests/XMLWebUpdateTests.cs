/*
 * Tests Refresh against a local HttpListener that answers exactly one request. The cases are a
 * full description, a description that leaves out most elements, a port where nothing listens, and
 * a body that is not XML.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SWFWUpdater.Tests
{
    public class XMLWebUpdateTests
    {
        /// <summary>
        /// Holds all eleven elements that Refresh reads. The C# escape "\\" puts a single backslash
        /// into the XML.
        /// </summary>
        private const string FullDescription =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<SWFWUpdate>\n" +
            "  <SoftwareUpdateVersion>1.1.0.0</SoftwareUpdateVersion>\n" +
            "  <SoftwareUpdateFile>Software.zip</SoftwareUpdateFile>\n" +
            "  <SoftwareUpdateDetails>sw changes</SoftwareUpdateDetails>\n" +
            "  <FirmwareUpdateVersion>1.05</FirmwareUpdateVersion>\n" +
            "  <FirmwareUpdateVersionPGA>12</FirmwareUpdateVersionPGA>\n" +
            "  <FirmwareUpdateFile>Firmware.zip</FirmwareUpdateFile>\n" +
            "  <FirmwareUpdateDetails>fw changes</FirmwareUpdateDetails>\n" +
            "  <PrinterDriverUpdateVersion>1.0.1.0</PrinterDriverUpdateVersion>\n" +
            "  <PrinterDriverUpdateFile>Driver.zip</PrinterDriverUpdateFile>\n" +
            "  <PrinterDriverUpdateDetails>driver changes</PrinterDriverUpdateDetails>\n" +
            "  <PrinterDriverInfID>USBPRINT\\PRINTER1234</PrinterDriverInfID>\n" +
            "</SWFWUpdate>\n";

        /// <summary>
        /// Binding to port 0 makes the operating system choose a free port. The listener is stopped
        /// right away so that the port can be used by the next step.
        /// </summary>
        private static int FreePort()
        {
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }

        /// <summary>Serves body once at http://127.0.0.1:port/SWFWUpdate.xml and reads it through XMLWebUpdate.</summary>
        private static XMLWebUpdate RefreshFromSite(string body)
        {
            // HttpListener requires each prefix to end with '/'.
            var prefix = String.Format("http://127.0.0.1:{0}/", FreePort());
            using (var httpListener = new HttpListener())
            {
                httpListener.Prefixes.Add(prefix);
                httpListener.Start();
                // The server runs on a worker thread because Refresh blocks the test thread while
                // it waits for the reply. GetContext accepts only one request.
                var serve = Task.Run(() =>
                {
                    var context = httpListener.GetContext();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                // Any path under the prefix reaches the listener, so the file name here only
                // shapes the request.
                var webUpdate = new XMLWebUpdate(prefix + "SWFWUpdate.xml");
                webUpdate.Refresh();
                // Waiting rethrows any server-side exception and makes sure the response is closed
                // before the listener is disposed.
                serve.Wait();
                return webUpdate;
            }
        }

        [Fact]
        public void Refresh_ReadsEachMemberFromTheSite()
        {
            var webUpdate = RefreshFromSite(FullDescription);

            Assert.Equal("1.1.0.0", webUpdate.SoftwareUpdateVersion);
            Assert.Equal("Software.zip", webUpdate.SoftwareUpdateFile);
            Assert.Equal("sw changes", webUpdate.SoftwareUpdateDetails);
            Assert.Equal("1.05", webUpdate.FirmwareUpdateVersion);
            // The text "12" comes back as the integer 12 through the int? conversion.
            Assert.Equal(12, webUpdate.FirmwareUpdateVersionPGA);
            Assert.Equal("Firmware.zip", webUpdate.FirmwareUpdateFile);
            Assert.Equal("fw changes", webUpdate.FirmwareUpdateDetails);
            Assert.Equal("1.0.1.0", webUpdate.PrinterDriverUpdateVersion);
            Assert.Equal("Driver.zip", webUpdate.PrinterDriverUpdateFile);
            Assert.Equal("driver changes", webUpdate.PrinterDriverUpdateDetails);
            Assert.Equal("USBPRINT\\PRINTER1234", webUpdate.PrinterDriverInfID);
        }

        [Fact]
        public void Refresh_ElementsLeftOutGiveEmptyAndZero()
        {
            // Only SoftwareUpdateVersion is present, so every other string should be "" and the
            // number should be 0.
            var webUpdate = RefreshFromSite("<SWFWUpdate><SoftwareUpdateVersion>1.1.0.0</SoftwareUpdateVersion></SWFWUpdate>");

            Assert.Equal("1.1.0.0", webUpdate.SoftwareUpdateVersion);
            Assert.Equal("", webUpdate.FirmwareUpdateVersion);
            Assert.Equal(0, webUpdate.FirmwareUpdateVersionPGA);
            Assert.Equal("", webUpdate.PrinterDriverUpdateVersion);
            Assert.Equal("", webUpdate.PrinterDriverInfID);
        }

        [Fact]
        public void Refresh_ThrowsWhenTheSiteCannotBeRead()
        {
            // Nothing listens on a fresh free port, so the connection is refused and Refresh
            // throws.
            var nothingAnswers = new XMLWebUpdate(String.Format("http://127.0.0.1:{0}/SWFWUpdate.xml", FreePort()));
            Assert.ThrowsAny<Exception>(() => nothingAnswers.Refresh());

            // The body is not well-formed XML, so loading it throws inside Refresh before the
            // served task is awaited.
            Assert.ThrowsAny<Exception>(() => RefreshFromSite("<html>Not Found"));
        }
    }
}
