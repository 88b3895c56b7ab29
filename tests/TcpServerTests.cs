/*
 * Runs TCP_Server, TCP_Client and UDP_Server over loopback and checks what peers see. Each server
 * test takes a port from Sim.FreePort, attaches its handlers before StartServer, and stops the
 * server in a finally block so a failed assertion still releases the port. Most handlers echo the
 * received bytes to the sender through SendData and the event's SocketID, so a client reads back
 * what it wrote. Every wait has a timeout, so a hang fails the test instead of blocking the run.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Item.Ralvitia.Shared;
using Xunit;

namespace Item.Ralvitia.Tests
{
    public class TcpServerTests
    {
        [Fact]
        public void AcceptedClientBytesReachOnDataReceived()
        {
            int port = Sim.FreePort();
            var server = new TCP_Server(true, port);
            var received = new StringBuilder();
            var done = new ManualResetEventSlim();
            // The bytes may arrive in more than one event, for example "HE" then "LP\r\n", so the
            // handler appends until the line end appears and only then signals. The lock covers
            // the handler's appends to the shared builder.
            server.OnDataReceived += (s, e) => { lock (received) { received.Append(Encoding.ASCII.GetString(e.Message)); if (received.ToString().Contains("\r\n")) done.Set(); } };
            server.StartServer();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // The pause lets the server finish the accept before any bytes are written.
                    Thread.Sleep(300);
                    client.GetStream().Write(Encoding.ASCII.GetBytes("HELP\r\n"), 0, 6);
                    // Wait returns false after 5000 ms, which fails the assertion instead of
                    // hanging the test.
                    Assert.True(done.Wait(5000));
                    // Exact equality also fails if bytes were duplicated or extra data arrived.
                    Assert.Equal("HELP\r\n", received.ToString());
                }
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public void ClientClosingItsSendingSideGetsTheAnswer()
        {
            int port = Sim.FreePort();
            var server = new TCP_Server(true, port);
            server.OnDataReceived += (s, e) => server.SendData(e.SocketID, e.Message);
            server.StartServer();
            try
            {
                // As `printf 'HELP\r\n' | nc -q1` does: send, close the sending side, read to the end.
                for (int i = 0; i < 50; i++)
                {
                    // Each round uses a fresh connection, so a race between the half-close and the
                    // echo has fifty chances to show up.
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, port);
                        c.GetStream().Write(new byte[] { 65 }, 0, 1);
                        // Only the sending side closes, so the server sees end of stream after the
                        // byte but must still deliver the echo on the open receiving side.
                        c.Client.Shutdown(SocketShutdown.Send);
                        c.ReceiveTimeout = 5000;
                        // The read must return the same byte that was sent; with the 5000 ms
                        // ReceiveTimeout, a lost echo fails the test instead of blocking.
                        Assert.Equal(65, c.GetStream().ReadByte());
                    }
                }
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public void ClientGoneBeforeTheAnswerIsDisconnected()
        {
            int port = Sim.FreePort();
            var server = new TCP_Server(true, port);
            var gone = new ManualResetEventSlim();
            // The answer reaches a closed peer, which resets the connection.
            server.OnDataReceived += (s, e) => { Thread.Sleep(200); server.SendData(e.SocketID, e.Message); Thread.Sleep(200); };
            // The event fires only when the server reports the connection as gone.
            server.OnClientDisconnect += (s, e) => gone.Set();
            server.StartServer();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.GetStream().Write(new byte[] { 65 }, 0, 1);
                }
                // The client is already disposed before the handler's 200 ms sleep ends, so the
                // echo goes to a closed peer.
                Assert.True(gone.Wait(5000));
                // A count of zero shows the server dropped its entry for the dead connection.
                Assert.Equal(0, server.CurrentConnections);
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public void ClientsComingAndGoingFromManyHostsAreAllServed()
        {
            int port = Sim.FreePort();
            var server = new TCP_Server(true, port);
            server.OnDataReceived += (s, e) => server.SendData(e.SocketID, e.Message);
            server.StartServer();
            int served = 0, lost = 0;
            try
            {
                // One connection at a time per host, so the same-host rule drops only that host's
                // finished one, while accepts, disconnects and sends of the hosts overlap.
                var threads = new Thread[6];
                for (int t = 0; t < threads.Length; t++)
                {
                    var local = IPAddress.Parse("127.0.0." + (10 + t));
                    threads[t] = new Thread(() =>
                    {
                        var sw = Stopwatch.StartNew();
                        while (sw.ElapsedMilliseconds < 3000)
                        {
                            // Local port 0 lets the system choose a fresh source port for every
                            // connection.
                            using (var c = new TcpClient(new IPEndPoint(local, 0)))
                            {
                                c.Connect(IPAddress.Loopback, port);
                                c.ReceiveTimeout = 5000;
                                c.GetStream().Write(new byte[] { 65 }, 0, 1);
                                // Any other byte, or an exception such as a read timeout, counts
                                // as lost.
                                try { if (c.GetStream().ReadByte() == 65) Interlocked.Increment(ref served); else Interlocked.Increment(ref lost); }
                                catch (Exception) { Interlocked.Increment(ref lost); }
                            }
                        }
                    });
                    threads[t].Start();
                }
                foreach (var t in threads) t.Join();
                Assert.Equal(0, lost);
                // More than 100 round trips across six threads in three seconds shows that
                // connections kept being served for the whole run.
                Assert.True(served > 100);
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public void ReconnectedClientKeepsNewConnection()
        {
            // Port 0 makes each listener take a free port, which is read back from LocalEndpoint.
            var first = new TcpListener(IPAddress.Loopback, 0);
            var second = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            second.Start();
            try
            {
                var client = new TCP_Client(0);
                int disconnects = 0;
                client.OnClientDisconnect += (s, e) => Interlocked.Increment(ref disconnects);
                client.Connect("127.0.0.1", ((IPEndPoint)first.LocalEndpoint).Port);
                using (var a = first.AcceptTcpClient())
                {
                    // Connecting again replaces the socket; the old one's ending receive must not
                    // drop the new one.
                    client.Connect("127.0.0.1", ((IPEndPoint)second.LocalEndpoint).Port);
                    using (var b = second.AcceptTcpClient())
                    {
                        // The pause gives the first socket's receive time to end before the
                        // checks.
                        Thread.Sleep(500);
                        Assert.True(client.IsConnected);
                        // No disconnect event may fire, not even for the replaced first socket.
                        Assert.Equal(0, disconnects);
                        client.Disconnect();
                    }
                }
            }
            finally { first.Stop(); second.Stop(); }
        }

        [Fact]
        public void UdpServerReopenedDuringSlowHandlerEndsOldLoop()
        {
            int port = Sim.FreePort();
            var server = new UDP_Server();
            Thread oldLoop = null;
            var inHandler = new ManualResetEventSlim();
            // Only the first call records its thread and sleeps 500 ms, so the old receive loop is
            // still in the handler while the server is reopened.
            server.OnDataReceived += (s, e) => { if (oldLoop == null) { oldLoop = Thread.CurrentThread; inHandler.Set(); Thread.Sleep(500); } };
            server.OpenConnection(true, "127.0.0.1", port, false, null, 0);
            try
            {
                using (var u = new UdpClient())
                {
                    u.Send(new byte[] { 1 }, 1, "127.0.0.1", port);
                    Assert.True(inHandler.Wait(5000));
                    server.OpenConnection(true, "127.0.0.1", port, false, null, 0);
                    // The thread that ran the first handler must finish within 2000 ms of the
                    // reopen.
                    Assert.True(oldLoop.Join(2000));
                    // The server must still report running after the reopen.
                    Assert.True(server.IsRunning);
                }
            }
            finally { server.CloseConnection(); }
        }
    }
}
