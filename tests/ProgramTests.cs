/*
 * Starts both programs as separate processes and checks them from outside. The window program runs
 * under mono with its own HOME and must answer HELP on the port that WriteConfig returns. It is
 * then closed through X11 the way a window manager closes it. The service is driven through
 * ServiceProgram and must exit on Stop. Both tests expect the log to hold "Service Starting..."
 * while the program runs and "Service Stopping..." after it exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// P1 and P2: each program started from a copy of its bin folder as the README starts it,
    /// answering HELP on the configured port, and stopped as its users stop it.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void WindowAnswersHelpAndStopsWhenClosed()
        {
            string bin = Programs.Copy("Item.Ralvitia.CmdServer.Application"), work = Programs.TempDir();
            string home = Directory.CreateDirectory(Path.Combine(work, "home")).FullName;
            int port = Programs.WriteConfig(work);
            // HOME points into the work folder, which is where the test then looks for the service
            // log.
            var window = Programs.Start("mono", Path.Combine(bin, "Item.Ralvitia.CmdServer.Application.exe"), work, "HOME=" + home);
            try
            {
                using (var c = Programs.Connect(port, false))
                    c.Ask("HELP", "^Commands: HELP");
                string log = Path.Combine(home, "Item.Ralvitia.CmdServer.Service_log.txt");
                Assert.Contains("Service Starting...", Programs.ReadLog(log));

                CloseWindow("RALVITIA Command Server");
                // The second log read waits for the exit, so it sees everything written during
                // shutdown.
                Assert.True(window.WaitForExit(20000), "the window program did not exit");
                Assert.Contains("Service Stopping...", Programs.ReadLog(log));
            }
            finally
            {
                // Kills the program only if an assertion failed before it exited, so no process
                // outlives the test.
                if (!window.HasExited)
                    window.Kill();
                Programs.Delete(bin);
                Programs.Delete(work);
            }
        }

        [Fact]
        public void ServiceAnswersHelpAndStopsOnSigterm()
        {
            using (var service = new ServiceProgram())
            {
                using (var c = service.Connect(false))
                    c.Ask("HELP", "^Commands: HELP");
                Assert.Contains("Service Starting...", Programs.ReadLog(service.Log));

                Assert.True(service.Stop(), "the service did not exit on SIGTERM");
                Assert.Contains("Service Stopping...", Programs.ReadLog(service.Log));
            }
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] ev);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Sends the window what a window manager sends when the user clicks its close button:
        /// a WM_PROTOCOLS client message carrying WM_DELETE_WINDOW.
        /// </summary>
        private static void CloseWindow(string title)
        {
            // The --sync option makes xdotool wait until a window with this title exists, so the
            // search does not race the window's creation; only the first printed id is used.
            var search = new ProcessStartInfo("xdotool", "search --sync --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            long window;
            using (var p = Process.Start(search))
                window = long.Parse(p.StandardOutput.ReadLine());
            IntPtr display = XOpenDisplay(null);
            // XEvent is a union padded to 24 longs, so this array is the full size XSendEvent
            // reads, and unset fields stay zero.
            var ev = new long[24];  // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
            ev[0] = 33;             // ClientMessage
            ev[4] = window;
            ev[5] = XInternAtom(display, "WM_PROTOCOLS", false);
            // Format 32 makes the data read as longs, so ev[7] is data.l[0].
            ev[6] = 32;
            ev[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
            // With an empty event mask and no propagation, the event goes to the client that
            // created the window, which is the program under test.
            XSendEvent(display, window, false, 0, ev);
            XCloseDisplay(display);
        }
    }
}
