using System;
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
            server.OnDataReceived += (s, e) => { lock (received) { received.Append(Encoding.ASCII.GetString(e.Message)); if (received.ToString().Contains("\r\n")) done.Set(); } };
            server.StartServer();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    Thread.Sleep(300);
                    client.GetStream().Write(Encoding.ASCII.GetBytes("HELP\r\n"), 0, 6);
                    Assert.True(done.Wait(5000));
                    Assert.Equal("HELP\r\n", received.ToString());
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
            server.OnClientDisconnect += (s, e) => gone.Set();
            server.StartServer();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.GetStream().Write(new byte[] { 65 }, 0, 1);
                }
                Assert.True(gone.Wait(5000));
                Assert.Equal(0, server.CurrentConnections);
            }
            finally { server.StopServer(); }
        }

        [Fact]
        public void ReconnectedClientKeepsNewConnection()
        {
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
                        Thread.Sleep(500);
                        Assert.True(client.IsConnected);
                        Assert.Equal(0, disconnects);
                        client.Disconnect();
                    }
                }
            }
            finally { first.Stop(); second.Stop(); }
        }
    }
}
