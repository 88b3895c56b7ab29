/*
 * Drives the command server through its text protocol over TCP and checks each reply line against
 * a regular expression, while reading or steering the simulated axes directly through their SIM:
 * commands. One fixture holds the server and a two-axis device for the whole class, so tests see
 * what earlier tests left behind. Tests that change device state others rely on undo it in finally
 * blocks, and movement tests set the position and reference state they need first. Asynchronous
 * notices start with !!, while direct answers start with a status code; the helpers wait for or
 * skip them accordingly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Item.Ralvitia.CmdServer;
using Item.Ralvitia.Shared;
using Xunit;

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// One command server with two simulated axes (2846 on 18800, 2847 on 18801), connected once
    /// with CONNECT UDP.
    /// </summary>
    public sealed class CommandServerFixture : IDisposable
    {
        /// <summary>
        /// Axis index 0 is serial 2846 and index 1 is serial 2847; the helpers below derive the
        /// serial as 2846 plus the index.
        /// </summary>
        internal readonly Sim Sim = new Sim(18800, 2);
        /// <summary>
        /// Clients from Server.Connect() send device commands here with no LOGIN first, whereas a
        /// new Client(Port) must log in, as LoginIsNeededAndChecked shows.
        /// </summary>
        internal readonly CmdServer Server = new CmdServer();

        public CommandServerFixture()
        {
            // Each CONNECT is awaited before the next, so both serials are listed before any test
            // runs; the setup client is then closed and tests open their own.
            using (var c = Server.Connect())
            {
                c.Ask("CONNECT UDP 127.0.0.1 18800", "^!!CONNECT:2846:200 OK$");
                c.Ask("CONNECT UDP 127.0.0.1 18801", "^!!CONNECT:2847:200 OK$");
            }
        }

        public void Dispose()
        {
            // Torn down in reverse order of creation: first the server, which talks to the device,
            // then the device.
            Server.Dispose();
            Sim.Dispose();
        }
    }

    /// <summary>
    /// The command server's commands over a real TCP connection (the server keeps one client per
    /// host, so each test opens its own).
    /// </summary>
    public class CommandServerTests : IClassFixture<CommandServerFixture>
    {
        private readonly CommandServerFixture fx;

        public CommandServerTests(CommandServerFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>
        /// SIM:STATE answers with one line of key=value fields (enabled, referenced, moving, speed,
        /// pos, posmm and more), which tests match as text without going through the server.
        /// </summary>
        private string State(int axis)
        {
            return fx.Sim[axis].Handle("SIM:STATE");
        }

        /// <summary>
        /// Polls every 20 ms until the state matches the pattern, and throws after timeoutMs with a
        /// fresh state in the message so a failure shows what the axis last reported. This is
        /// needed where the server answers 200 OK before the device has finished, as with homing or
        /// a move to a waypoint.
        /// </summary>
        private void WaitState(int axis, string pattern, int timeoutMs = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (!Regex.IsMatch(State(axis), pattern))
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException(pattern + " not in " + State(axis));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Axis referenced (by the stand-in) and enabled (by the server), so that it may move.
        /// </summary>
        private void Ready(Client c, int axis)
        {
            // SIM:REF 1 marks the axis as referenced on the device side only; the ENABLE through
            // the server is what makes it movable. For axis 1 the serial becomes 2847.
            fx.Sim[axis].Handle("SIM:REF 1");
            c.Ask("ENABLE " + (2846 + axis), "^!!ENABLE:" + (2846 + axis) + ":200 OK$");
        }

        /// <summary>
        /// The serials LIST shows (the line after its 200 OK, skipping asynchronous replies).
        /// </summary>
        private static string List(Client c)
        {
            // The pattern after 200 OK is a negative lookahead: it takes the first line that does
            // not start with !!, so a CONNECT or DISCONNECT notice arriving in between is skipped.
            // Trim yields an empty string when no axis is connected.
            c.Ask("LIST", "^200 OK$");
            return c.Expect("^(?!!!)").Trim();
        }

        /// <summary>
        /// The axis position GET reports, in mm.
        /// </summary>
        private static double Pos(Client c, int serial)
        {
            // The value is the text after the last colon. The invariant culture parses a dot as
            // the decimal separator, so ...:POSACTUAL:250.0 gives 250.0 whatever the locale.
            var line = c.Ask("GET " + serial + " POSACTUAL", "^!!V:" + serial + ":POSACTUAL:");
            return double.Parse(line.Substring(line.LastIndexOf(':') + 1), System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void HelpEmptyLineAndVars()
        {
            using (var c = new Client(fx.Server.Port))
            {
                // An empty line is answered the same way as HELP: 200 OK, then the command list.
                c.Ask("HELP", "^200 OK$");
                c.Expect("^Commands: HELP LOGIN CONNECT ");
                c.Ask("", "^200 OK$");
                c.Expect("^Commands: ");
                // VARS is only accepted after LOGIN. Splitting its ERRORS line on spaces gives 25
                // words, ERRORS itself included.
                c.Ask("LOGIN ROOT PASSWORD", "^200 OK$");
                c.Ask("VARS", "^200 OK$");
                Assert.Equal(25, c.Expect("^ERRORS ").Split(' ').Length);
            }
        }

        [Fact]
        public void LoginIsNeededAndChecked()
        {
            using (var c = new Client(fx.Server.Port))
            {
                // A fresh client is logged out, so LIST is refused. A LOGIN with too few words is
                // a syntax error (400 plus a usage line), not a refusal, and a wrong password
                // leaves the client logged out.
                c.Ask("LIST", "^403 NO PERMISSION$");
                c.Ask("LOGIN X", "^400 BAD REQUEST$");
                c.Expect("^Syntax: LOGIN USER PASSWORD");
                c.Ask("LOGIN ROOT WRONG", "^403 NO PERMISSION$");
                c.Ask("LIST", "^403 NO PERMISSION$");
                // User and password match regardless of case: both ROOT PASSWORD and root password
                // log in.
                c.Ask("LOGIN root password", "^200 OK$");
                c.Ask("LIST", "^200 OK$");
            }
        }

        [Fact]
        public void MissingConfigIsWrittenWithDefaultLogin()
        {
            // a config that can't be read stops the start and is not overwritten with the defaults
            File.WriteAllText("DalriVel.config", "<DalriVelConfig><CommandServerPort>45001");
            // DalriVel reads DalriVel.config from the working folder. The truncated XML, which has
            // no closing tags, makes construction throw InvalidOperationException.
            Assert.ThrowsAny<InvalidOperationException>(() => new DalriVel());
            Assert.Equal("<DalriVelConfig><CommandServerPort>45001", File.ReadAllText("DalriVel.config"));

            // With no file present, construction writes one holding the default login before
            // anything can fail on the port.
            File.Delete("DalriVel.config");
            try
            {
                new DalriVel().Dispose();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // the default port 45000 is taken; the config is written before the server starts
            }
            // Read after the catch so the written file is checked whether or not port 45000 was
            // free.
            var config = File.ReadAllText("DalriVel.config");
            Assert.Contains("<User>root</User>", config);
            Assert.Contains("<Pass>password</Pass>", config);
        }

        [Fact]
        public void ConnectUsageAndNothingListening()
        {
            // A private server, so LIST starts empty whatever the fixture has connected.
            using (var srv = new CmdServer())
            using (var c = srv.Connect())
            {
                c.Ask("CONNECT", "^400 BAD REQUEST$");
                c.Expect("^Syntax: CONNECT ");
                // Nothing listens on port 18819. The failure notice carries serial 0000, since no
                // device answered, followed by the URL tried, and LIST stays empty afterwards.
                c.Ask("CONNECT UDP 127.0.0.1 18819", "^!!CONNECT:0000:503 FAILED:udp://127.0.0.1:18819$");
                Assert.Equal("", List(c));
            }
        }

        [Fact]
        public void ConnectAutoUsesDefaultControllerAddress()
        {
            // The device listens on 8802, the UDP port ConnectionURL falls back to when none is
            // given, and it reports serial 3100, which both the AUTO notice and LIST must show.
            using (var sim = new Sim(8802, 1, "--serial-number", "3100"))
            using (var srv = new CmdServer())
            using (var c = srv.Connect())
            {
                c.Ask("CONNECT AUTO", "^!!CONNECT:3100:200 OK$");
                Assert.Equal("3100", List(c));
            }
        }

        [Fact]
        public void SearchAddressAndPortFindsOrNot()
        {
            using (var c = fx.Server.Connect())
            {
                // SEARCH without arguments is a syntax error. With an address and port it answers
                // !!HW with the URL, serial and name of the device found there, or !!HW NOT FOUND
                // when the port is silent.
                c.Ask("SEARCH", "^400 BAD REQUEST$");
                c.Ask("SEARCH 127.0.0.1 18800", "^!!HW:udp://127.0.0.1:18800:2846:SIM-ILMU-01$");
                c.Ask("SEARCH 127.0.0.1 18818", "^!!HW NOT FOUND$");
            }
        }

        [Fact]
        public void SearchAllScansDefaultControllerSubnet()
        {
            // A further device on port 8802 with its own serial and name, so the SEARCH ALL reply
            // can be told apart from the fixture's axes on 18800 and 18801.
            using (var sim = new Sim(8802, 1, "--serial-number", "3200", "--name", "SIM-AUTO"))
            using (var c = fx.Server.Connect())
            {
                c.Ask("SEARCH ALL", "^!!HW:udp://127.0.0.1:8802:3200:SIM-AUTO$");
            }
        }

        [Fact]
        public void ListDisconnectAndReconnect()
        {
            using (var c = fx.Server.Connect())
            {
                // The pattern accepts both serials in either order.
                Assert.Matches("^(2846 2847|2847 2846)$", List(c));
                // Send rather than Ask: ALL yields one notice per axis, so each is awaited with a
                // pattern that matches either serial.
                c.Send("DISCONNECT ALL");
                c.Expect("^!!DISCONNECTED:284[67]:200 OK$");
                c.Expect("^!!DISCONNECTED:284[67]:200 OK$");
                Assert.Equal("", List(c));
                c.Send("RECONNECT ALL");
                c.Expect("^!!CONNECT:284[67]:200 OK$");
                c.Expect("^!!CONNECT:284[67]:200 OK$");

                // A single axis is dropped and restored by its serial. 999 matches no connected
                // serial, so both DISCONNECT and RECONNECT answer 410 GONE.
                c.Ask("DISCONNECT 2847", "^!!DISCONNECTED:2847:200 OK$");
                c.Ask("RECONNECT 2847", "^!!CONNECT:2847:200 OK$");
                Assert.Matches("^(2846 2847|2847 2846)$", List(c));
                c.Ask("DISCONNECT 999", "^410 GONE$");
                c.Ask("RECONNECT 999", "^410 GONE$");
            }
        }

        [Fact]
        public void ReconnectAfterTheAxisWentOffline()
        {
            using (var c = fx.Server.Connect())
            {
                // Muting axis 1 makes it silent, and the server must notice on its own and push
                // DISCONNECTED within 8 s. Unmuting before RECONNECT lets the axis answer again,
                // and LIST shows both serials once more.
                fx.Sim[1].Handle("SIM:MUTE 10000");
                c.Expect("^!!DISCONNECTED:2847:200 OK$", 8000);
                fx.Sim[1].Handle("SIM:MUTE 0");
                c.Ask("RECONNECT 2847", "^!!CONNECT:2847:200 OK$");
                Assert.Matches("^(2846 2847|2847 2846)$", List(c));
            }
        }

        [Fact]
        public void EnableDisableAndRefusal()
        {
            using (var c = fx.Server.Connect())
            {
                // After ENABLE ALL and DISABLE ALL, the device state confirms that each axis
                // really changed, not just that the server replied.
                c.Send("ENABLE ALL");
                c.Expect("^!!ENABLE:2846:200 OK$");
                c.Expect("^!!ENABLE:2847:200 OK$");
                Assert.Contains("enabled=1", State(0));
                Assert.Contains("enabled=1", State(1));
                c.Send("DISABLE ALL");
                c.Expect("^!!DISABLE:2846:200 OK$");
                c.Expect("^!!DISABLE:2847:200 OK$");
                Assert.Contains("enabled=0", State(0));
                c.Ask("ENABLE X", "^400 BAD REQUEST$");
                c.Expect("^Syntax: ENABLE ");
                // LOCKENABLE 1 makes the device refuse enabling, and the server passes the
                // device's reason on after 503 FAILED. The finally lifts the lock so later tests
                // can still enable axis 0.
                fx.Sim[0].Handle("SIM:LOCKENABLE 1");
                try
                {
                    c.Ask("ENABLE 2846", "^!!ENABLE:2846:503 FAILED:Check DINs allow enabling$");
                }
                finally
                {
                    fx.Sim[0].Handle("SIM:LOCKENABLE 0");
                }
            }
        }

        [Fact]
        public void ReferenceRunHomesTheAxes()
        {
            using (var c = fx.Server.Connect())
            {
                // Both axes lose their reference first so the run has work to do. REF replies
                // before homing ends, hence WaitState.
                fx.Sim[0].Handle("SIM:REF 0");
                fx.Sim[1].Handle("SIM:REF 0");
                c.Send("REF ALL");
                c.Expect("^!!REF:2846:200 OK$");
                c.Expect("^!!REF:2847:200 OK$");
                WaitState(0, "referenced=1");
                WaitState(1, "referenced=1");
                c.Ask("REF 999", "^410 GONE$");
            }
        }

        [Fact]
        public void LimitsFromSoftwareEndSwitches()
        {
            using (var c = fx.Server.Connect())
            {
                // The software end switches of axis 2846 are 1.0 and 499.0 mm;
                // MoveToPercentAndMillimetres and the portal test compute their targets from this
                // range.
                c.Ask("LIMITS 2846", "^!!LIMITS:2846:1.0:499.0$");
                c.Ask("LIMITS", "^400 BAD REQUEST$");
            }
        }

        [Fact]
        public void DeviceErrorReportedAndClearedByReset()
        {
            using (var c = fx.Server.Connect())
            {
                c.Ask("HASERROR 2846", "^!!NOERROR:2846$");
                // SIM:ERROR 5 2 raises main code 5 and sub code 2 on the device. The server pushes
                // it unasked as !!ERROR:2846:05-02, and HASERROR and ERRORS report it until RESET.
                fx.Sim[0].Handle("SIM:ERROR 5 2");
                c.Expect("^!!ERROR:2846:05-02");
                c.Ask("HASERROR 2846", "^!!HASERROR:2846$");
                c.Ask("ERRORS 2846", "^!!ERROR:2846:05-02");
                c.Ask("RESET 2846", "^!!RESET:2846:200 OK$");
                // The error clears only some time after the RESET reply, so the test waits before
                // asking again.
                Thread.Sleep(300);
                c.Ask("HASERROR 2846", "^!!NOERROR:2846$");
                c.Ask("ERRORS 2846", "^!!NOERROR:2846$");
            }
        }

        [Fact]
        public void MoveToPercentAndMillimetres()
        {
            using (var c = fx.Server.Connect())
            {
                Ready(c, 0);
                // MOVETOMM takes millimetres and MOVETO a fraction of the range between the
                // limits: 0.25 gives 1.0 + 0.25 × (499.0 − 1.0) = 125.5 mm. Pos is read right
                // after each reply and already matches, so the reply arrives once the axis is in
                // place.
                c.Ask("MOVETOMM 2846 250 1000 3000 R", "^!!MOVETO:2846:200 OK$");
                Assert.Equal(250.0, Pos(c, 2846), 2);
                c.Ask("MOVETO 2846 0.25 1000 3000 R", "^!!MOVETO:2846:200 OK$");
                Assert.Equal(125.5, Pos(c, 2846), 2);
                // Targets outside the limits are still driven to, clamped: 1.5 ends at 499.0 and
                // −20 mm ends at 1.0, yet the reply is 503 FAILED with the reason.
                c.Ask("MOVETO 2846 1.5 1000", "^!!MOVETO:2846:503 FAILED:Clamped to hardware limits$");
                Assert.Equal(499.0, Pos(c, 2846), 2);
                c.Ask("MOVETOMM 2846 -20 1000", "^!!MOVETO:2846:503 FAILED:Clamped to hardware limits$");
                Assert.Equal(1.0, Pos(c, 2846), 2);
                // A value that is not a number is a syntax error, and the axis stays at 1.0.
                c.Ask("MOVETO 2846 X", "^400 BAD REQUEST$");
                c.Ask("MOVETOMM 2846 X", "^400 BAD REQUEST$");
                Assert.Equal(1.0, Pos(c, 2846), 2);
            }
        }

        [Fact]
        public void MoveRefusedWhenNotEnabledOrNotReferenced()
        {
            using (var c = fx.Server.Connect())
            {
                // At 100 mm and referenced but disabled, the move is refused. Once enabled but no
                // longer referenced, it is refused with the device's reason. posmm proves that
                // neither attempt moved the axis.
                fx.Sim[0].Handle("SIM:POS 100");
                fx.Sim[0].Handle("SIM:REF 1");
                c.Ask("DISABLE 2846", "^!!DISABLE:2846:200 OK$");
                c.Ask("MOVETOMM 2846 200 1000", "^!!MOVETO:2846:503 FAILED:");
                Ready(c, 0);
                fx.Sim[0].Handle("SIM:REF 0");
                c.Ask("MOVETOMM 2846 200 1000", "^!!MOVETO:2846:503 FAILED:NoReferencePosition$");
                Assert.Contains("posmm=100.000", State(0));
            }
        }

        [Fact]
        public void WaypointSetReadAndMovedTo()
        {
            using (var c = fx.Server.Connect())
            {
                Ready(c, 0);
                fx.Sim[0].Handle("SIM:POS 0");
                // The arguments are serial, waypoint 3, 100 mm, 50 mm/s, 1000 mm/s², mode R, then
                // 4 and 5. GETWP echoes them with the numbers written as decimals.
                c.Ask("SETWP 2846 3 100 50 1000 R 4 5", "^!!SETWP:2846:200 OK$");
                c.Ask("GETWP 2846 3", "^!!GETWP:3:100.0:50.0:1000.0:R:4:5$");
                c.Ask("MOVETOWP 2846 3", "^!!MOVETOWP:2846:200 OK$");
                WaitState(0, "moving=0 .* posmm=100.000 ");
                // Waypoint 300 is rejected as a syntax error, just like a waypoint that is not a
                // number.
                c.Ask("SETWP 2846 300 100 50 1000 R", "^400 BAD REQUEST$");
                c.Ask("MOVETOWP 2846 X", "^400 BAD REQUEST$");
            }
        }

        [Fact]
        public void JogForwardBackwardAndStop()
        {
            using (var c = fx.Server.Connect())
            {
                Ready(c, 0);
                fx.Sim[0].Handle("SIM:POS 250");
                // MOVEFWD and MOVEBACK are answered as JOGFWD and JOGBACK. The sign of speed in
                // the device state shows the direction, and moving is already 0 when STOP replies.
                c.Ask("MOVEFWD 2846", "^!!JOGFWD:2846:200 OK$");
                Assert.Matches("moving=1 .* speed=[1-9]", State(0));
                c.Ask("STOP 2846", "^!!STOP:2846:200 OK$");
                Assert.Contains("moving=0", State(0));
                c.Ask("MOVEBACK 2846", "^!!JOGBACK:2846:200 OK$");
                Assert.Matches("moving=1 .* speed=-[1-9]", State(0));
                c.Ask("STOP 2846", "^!!STOP:2846:200 OK$");
                Assert.Contains("moving=0", State(0));
                c.Ask("STOP", "^400 BAD REQUEST$");
            }
        }

        [Fact]
        public void PortalMovesBothAxesToArriveTogether()
        {
            using (var c = fx.Server.Connect())
            {
                Ready(c, 0);
                Ready(c, 1);
                // Both axes start at 0; the pause gives the new positions time to settle before
                // the portal move is sent.
                fx.Sim[0].Handle("SIM:POS 0");
                fx.Sim[1].Handle("SIM:POS 0");
                Thread.Sleep(100);
                // The command takes speed, acceleration and mode, then serial and fraction pairs.
                // 0.2 gives 1.0 + 0.2 × 498 = 100.6 mm and 0.8 gives 399.4 mm. The distances
                // differ by almost 300 mm, yet the second MOVETO notice must follow the first
                // within 400 ms.
                c.Send("MOVEPORTAL 500 3000 R 2846 0.2 2847 0.8");
                c.Expect("^!!MOVETO:284[67]:200 OK$");
                var sw = Stopwatch.StartNew();
                c.Expect("^!!MOVETO:284[67]:200 OK$");
                Assert.True(sw.ElapsedMilliseconds < 400, "second axis arrived " + sw.ElapsedMilliseconds + " ms later");
                Assert.Equal(100.6, Pos(c, 2846), 2);
                Assert.Equal(399.4, Pos(c, 2847), 2);
                // A single argument is too few: 400 followed by the usage line.
                c.Ask("MOVEPORTAL 1", "^400 BAD REQUEST$");
                c.Expect("^Syntax: MOVEPORTAL ");
            }
        }

        [Fact]
        public void GetSubscribeAndUnsubscribe()
        {
            using (var c = fx.Server.Connect())
            {
                // The device reports the motor temperature as 25.0.
                c.Ask("GET 2846 TEMPMOTOR", "^!!V:2846:TEMPMOTOR:25.0$");
                fx.Sim[0].Handle("SIM:POS 5");
                Thread.Sleep(100);
                // Subscribed at 50 ms only after the axis has settled at 5, so the value pushed
                // after SIM:POS 10 comes from the change; it is expected within 2 s.
                c.Ask("SUBSCRIBE 2846 POSACTUAL 50", "^!!SUBSCRIBE:2846:POSACTUAL$");
                fx.Sim[0].Handle("SIM:POS 10");
                c.Expect("^!!V:2846:POSACTUAL:10\\.0", 2000);
                c.Ask("UNSUBSCRIBE 2846 POSACTUAL", "^!!UNSUBSCRIBE:2846:POSACTUAL$");
                fx.Sim[0].Handle("SIM:POS 20");
                // Once unsubscribed, no value may be pushed, so Expect must time out after 500 ms.
                Assert.Throws<TimeoutException>(() => c.Expect("^!!V:2846:POSACTUAL:20\\.0", 500));
                // NAME can be read with GET but not subscribed to. GET on serial 999 answers 410
                // and leaves 2846 listed.
                c.Ask("SUBSCRIBE 2846 NAME", "^400 BAD REQUEST$");
                c.Expect("^NAME can not be subscribed to, only GET works$");
                c.Ask("GET 2846 NAME", "^!!V:2846:NAME:SIM-ILMU-01$");
                c.Ask("GET 2846 MOVEMENTSTATUS", "^!!V:2846:MOVEMENTSTATUS:[A-Z_]+$");
                c.Ask("GET 2846 ERRORS", "^!!(NOERROR:2846|ERROR:2846:.+)$");
                c.Ask("GET 999 MOVEMENTSTATUS", "^410 GONE$");
                Assert.Contains("2846", List(c));
            }
        }

        [Fact]
        public void ScriptUploadedRunOnSignalAndExecutedAgain()
        {
            using (var c = fx.Server.Connect())
            {
                Ready(c, 0);
                fx.Sim[0].Handle("SIM:POS 0");
                // Lines sent between STARTSCRIPT and ENDSCRIPT make up the script for axis 2846.
                c.Ask("STARTSCRIPT 2846", "^200 OK entered script mode$");
                c.Send("WAITSIGNAL 106");
                // a client on another host is answered meanwhile, and its lines stay out of the script
                using (var other = new Client(fx.Server.Port, "127.0.0.2"))
                    other.Ask("LOGIN ROOT PASSWORD", "^200 OK$");
                c.Send("MOVE 100 1000 3000");
                c.Ask("ENDSCRIPT", "^200 OK uploaded to RALVITIA: 2846$");
                c.Expect("^1 MOVE 100 MM 1000 MM/S 3000 MM/S2 ");
                // Uploading starts the script, which then blocks on signal 106: after 100 ms the
                // axis is still at 0.
                Thread.Sleep(100);
                Assert.Contains("moving=0 pos=0 ", State(0));
                // SIGNAL releases the wait, and COMPLETED arrives only after the MOVE is done, so
                // posmm reads 100 at once.
                c.Ask("SIGNAL 2846 106", "^!!SCRIPT:2846:COMPLETED$");
                Assert.Contains("posmm=100.000 ", State(0));

                fx.Sim[0].Handle("SIM:POS 0");
                // EXECUTE reruns the stored script from an axis put back at 0. Its COMPLETED
                // notice arrives after the signal, which is why the Ask waits on SIGNAL.
                c.Send("EXECUTE 2846");
                c.Ask("SIGNAL 2846 106", "^!!SCRIPT:2846:COMPLETED$");
                Assert.Contains("posmm=100.000 ", State(0));

                c.Ask("STARTSCRIPT 2846", "^200 OK entered script mode$");
                // A signal number that is not a number fails the upload. The error list counts
                // lines from 1, while the upload listing counts from 0.
                c.Send("WAITSIGNAL X");
                c.Ask("ENDSCRIPT", "^503 FAILED:SCRIPT ERRORS$");
                c.Expect("^Line 1: WAITSIGNAL X -> Error: ");
            }
        }

        [Fact]
        public void WebSocketUpgradeCarriesCommandsAndReplies()
        {
            // A WebSocket upgrade on the same port as plain TCP. The accept header must be the
            // value that the handshake's hashing rule gives for this key.
            using (var ws = new WsClient(fx.Server.Port, "dGhlIHNhbXBsZSBub25jZQ=="))
            {
                Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", ws.Handshake);
                Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", ws.Handshake);
                // After the upgrade, each command and each reply travels in its own frame, without
                // line endings.
                ws.Send("LOGIN ROOT PASSWORD");
                Assert.Equal("200 OK", ws.Receive());
                ws.Send("GET 2846 TEMPMOTOR");
                Assert.Equal("!!V:2846:TEMPMOTOR:25.0", ws.Receive());
            }
        }

        [Fact]
        public void PlainSessionsLikeNcOneAfterAnother()
        {
            // Reflection fetches the private CommandServer field of the DalriVel behind fx.Server
            // to read its live connection count.
            var server = (TCP_Server)typeof(DalriVel).GetField("CommandServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fx.Server.Server);
            // A session starts right after the previous one closed (the server is then still
            // dropping it). Data sent at once could be lost when receiving started before the
            // handlers were attached, a narrow race (about 1 in 500 sessions), hence many sessions.
            for (int session = 0; session < 300; session++)
            {
                using (var c = new Client(fx.Server.Port))
                {
                    // Both commands go in one write, separated by CRLF, and each must be answered
                    // in order: LOGIN's 200 OK, then HELP's 200 OK and list.
                    c.Send("LOGIN ROOT PASSWORD\r\nHELP");
                    c.Expect("^200 OK$");
                    c.Expect("^200 OK$");
                    c.Expect("^Commands: ");
                }
            }
            // Closed sessions are released asynchronously, so the count is polled for up to 3 s
            // before it must be 0.
            var sw = Stopwatch.StartNew();
            while (server.CurrentConnections > 0 && sw.ElapsedMilliseconds < 3000)
                Thread.Sleep(20);
            Assert.Equal(0, server.CurrentConnections);
        }
    }
}
