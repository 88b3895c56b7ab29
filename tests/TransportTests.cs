using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// C3 over serial and USB: CONNECT SERIAL and CONNECT USB reach the device stand-in through the
    /// program's own transport code, and the axis is then enabled, homed and moved through it.
    /// </summary>
    public class TransportTests
    {
        [Fact]
        public void ConnectSerialDrivesTheAxisOverAPtyPair()
        {
            // Mono opens a pty as a serial port only with the modem-line shim preloaded, so the command
            // server runs as the service program started with LD_PRELOAD, as the README shows. Its
            // copy lacks the WMI library, so its USB transport cannot start: serial works without it.
            using (var service = new ServiceProgram(new[] { "ManagementStandIn.dll" }, "LD_PRELOAD=" + Path.Combine(Programs.Repo, "stubs", "ptyshim", "libptyshim.so")))
            {
                string device = Path.Combine(service.Dir, "TTYSIM");
                // The server upper-cases every line: the server's end is a link TTYRAL in its working folder.
                var socat = Process.Start("socat", "pty,raw,echo=0,link=" + Path.Combine(service.Dir, "TTYRAL") + " pty,raw,echo=0,link=" + device);
                try
                {
                    for (int i = 0; i < 50 && !File.Exists(device); i++)
                        Thread.Sleep(100);
                    using (var sim = new Sim(18850, 0, "--serial", device))
                    using (var c = service.Connect())
                    {
                        uint s = sim[0].SerialNumber;
                        c.Ask("CONNECT SERIAL TTYRAL", "^!!CONNECT:" + s + ":200 OK", 20000);
                        EnableHomeAndMove(c, s);
                    }
                }
                finally
                {
                    socat.Kill();
                    socat.WaitForExit();
                }
            }
        }

        [Fact]
        public void ConnectUsbDrivesTheAxisThroughTheUsbioLibrary()
        {
            using (var sim = new Sim(18851))
            {
                // Where the USBIO stand-in finds "the USB device": read by the command server's process.
                Environment.SetEnvironmentVariable("USBIO_STANDIN_DEVICE", "127.0.0.1:18851");
                try
                {
                    using (var server = new CmdServer())
                    using (var c = server.Connect())
                    {
                        uint s = sim[0].SerialNumber;
                        c.Ask("CONNECT USB 0", "^!!CONNECT:" + s + ":200 OK", 20000);
                        EnableHomeAndMove(c, s);
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("USBIO_STANDIN_DEVICE", null);
                }
            }
        }

        private static void EnableHomeAndMove(Client c, uint s)
        {
            c.Ask("ENABLE " + s, "^!!ENABLE:" + s + ":200 OK");
            c.Ask("REF " + s, "^!!REF:" + s + ":200 OK");
            // REF answers as the homing run starts: until it ends, MOVETOMM answers NoReferencePosition.
            string moved;
            var end = DateTime.UtcNow.AddSeconds(10);
            while ((moved = c.Ask("MOVETOMM " + s + " 250", "^!!MOVETO:" + s + ":", 20000)).EndsWith("NoReferencePosition") && DateTime.UtcNow < end)
                Thread.Sleep(200);
            Assert.EndsWith(":200 OK", moved);
            c.Ask("GET " + s + " POSACTUAL", "^!!V:" + s + ":POSACTUAL:250");
        }
    }
}
