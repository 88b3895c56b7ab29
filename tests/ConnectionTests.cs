/*
 * Parses and formats a connection URL for each scheme, including defaults for missing or malformed
 * parts, and checks that an unknown scheme fails the connect without throwing. It then connects an
 * ObjectService to a simulated device and reads back the identity that device was started with.
 */
using System.Threading;
using System.Threading.Tasks;
using Item.Ralvitia.ObjectService;
using Xunit;

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// Connection URLs and connecting, through the ObjectService library's public calls against an in-process device on
    /// port 18831.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void ConnectionUrlsParseAndFormatPerScheme()
        {
            // The scheme is matched regardless of case and written back in lower case.
            ConnectionURL udp = ConnectionURL.Parse("UDP://127.0.0.1:18831");
            Assert.Equal(ComDeviceType.UDP, udp.ConnectMethod);
            Assert.Equal("udp://127.0.0.1:18831", udp.ToString());
            // Without a port, the UDP default 8802 is used. A port that is not a number replaces
            // the whole URL with the default UDP URL, address included, not just the port.
            Assert.Equal(8802, ConnectionURL.Parse("udp://127.0.0.1").Port);
            ConnectionURL badPort = ConnectionURL.Parse("udp://127.0.0.1:port");
            Assert.Equal("udp://192.168.0.82:8802", badPort.ToString());
            // Equality looks only at the fields of the method, as RECONNECT and CONNECT rely on.
            Assert.True(udp == new ConnectionURL { ConnectMethod = ComDeviceType.UDP, IP = "127.0.0.1", Port = 18831, COMPort = "COM9" });

            ConnectionURL serial = ConnectionURL.Parse("serial:///dev/ttyS1");
            Assert.Equal(ComDeviceType.RS232, serial.ConnectMethod);
            Assert.Equal("serial:///dev/ttyS1", serial.ToString());

            Assert.Equal("usb://2", ConnectionURL.Parse("usb://2").ToString());
            Assert.Equal("usb://0", ConnectionURL.Parse("usb://x").ToString());

            Assert.Equal("auto://127.0.0.1:9000|COM3|1", ConnectionURL.Parse("auto://127.0.0.1:9000|COM3|1").ToString());
            Assert.Equal("auto://127.0.0.1:8802|AUTO|0", ConnectionURL.Parse("auto://127.0.0.1").ToString());

            ConnectionURL unknown = ConnectionURL.Parse("tcp://127.0.0.1:18831");
            Assert.Equal(ComDeviceType.NONE, unknown.ConnectMethod);
            Assert.Equal("none://", unknown.ToString());
            IObjectService os = new ObjectService.ObjectService(ObjectServiceMode.Expert);
            try
            {
                Assert.Equal(LogErrorCodes.ConnectionLastTryFailed, os.Connect("tcp://127.0.0.1:18831"));
            }
            finally { os.Dispose(); }
        }

        [Fact]
        public async Task ConnectReadsTheIdentityTheDeviceReports()
        {
            using (new Sim(18831, 1, "--serial-number", "4711", "--name", "LIB-AXIS-07"))
            {
                IObjectService os = new ObjectService.ObjectService(ObjectServiceMode.Expert);
                try
                {
                    // Connected is awaited as well as the OK from ConnectAsync before SerialNumber
                    // and Name are read; both must equal the values the device was started with.
                    var connected = new ManualResetEventSlim();
                    os.Connected += s => connected.Set();
                    Assert.Equal(LogErrorCodes.OK, await os.ConnectAsync("udp://127.0.0.1:18831"));
                    Assert.True(connected.Wait(10000));
                    Assert.Equal(4711u, os.SerialNumber);
                    Assert.Equal("LIB-AXIS-07", os.Name);
                    Assert.Equal("udp://127.0.0.1:18831", os.ConnectInfo.ToString());
                }
                finally { os.Dispose(); }
            }
        }
    }
}
