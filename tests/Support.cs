using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Item.Ralvitia.CmdServer;
using RalvitiaSim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// Device stand-ins started in-process on 127.0.0.1.
    /// </summary>
    internal sealed class Sim : IDisposable
    {
        public readonly List<SimDevice> Devices;

        public Sim(int port, int count = 1, params string[] args)
        {
            Devices = RalvitiaSim.Program.Start(new[] { "--port", port.ToString(), "--count", count.ToString() }.Concat(args).ToArray(), TextWriter.Null);
        }

        public SimDevice this[int i] { get { return Devices[i]; } }

        public void Dispose()
        {
            foreach (var d in Devices)
                d.Dispose();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// A DalriVel command server in the test's working folder, configured by DalriVel.config
    /// with a free port and 127.0.0.1 as the default controller address.
    /// </summary>
    internal sealed class CmdServer : IDisposable
    {
        public readonly DalriVel Server;
        public readonly int Port;

        public CmdServer()
        {
            Port = Programs.WriteConfig(Directory.GetCurrentDirectory());
            Server = new DalriVel();
        }

        public Client Connect(bool login = true)
        {
            return Programs.Connect(Port, login);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// A line-based TCP client of the command server.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly List<string> lines = new List<string>();
        private readonly Thread reader;
        private int next;

        /// <param name="from">the local address to connect from (another host on the loopback), or null</param>
        public Client(int port, string from = null)
        {
            tcp = from == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
            tcp.Connect(IPAddress.Loopback, port);
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        private void Read()
        {
            var r = new StreamReader(tcp.GetStream(), Encoding.ASCII);
            try
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    lock (lines) { lines.Add(line); Monitor.PulseAll(lines); }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public void Send(string line)
        {
            var b = Encoding.ASCII.GetBytes(line + "\r\n");
            tcp.GetStream().Write(b, 0, b.Length);
        }

        /// <summary>
        /// Waits for the next line matching pattern, skipping the lines before it.
        /// </summary>
        public string Expect(string pattern, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (lines)
            {
                while (true)
                {
                    for (; next < lines.Count; next++)
                        if (Regex.IsMatch(lines[next], pattern))
                            return lines[next++];
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("no line matching " + pattern + " in:\n" + string.Join("\n", lines));
                    Monitor.Wait(lines, left);
                }
            }
        }

        public string Ask(string line, string pattern, int timeoutMs = 10000)
        {
            Send(line);
            return Expect(pattern, timeoutMs);
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    /// <summary>
    /// The window and service programs as their users start them: each from a temp copy of its bin folder
    /// (built through the test project's references), with a DalriVel.config using a free port.
    /// </summary>
    internal static class Programs
    {
        /// <summary>The repository: tests/bin/CONFIG/net48 is the test assembly's folder.</summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>Copies the project's bin folder (same configuration as the tests) into a new temp folder.</summary>
        public static string Copy(string project)
        {
            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string dir = TempDir();
            foreach (var f in Directory.GetFiles(Path.Combine(Repo, project, "bin", config, "net48")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            return dir;
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ralvitia-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>Writes DalriVel.config (free port, 127.0.0.1 as default controller) into dir; returns the port.</summary>
        public static int WriteConfig(string dir)
        {
            int port = Sim.FreePort();
            File.WriteAllText(Path.Combine(dir, "DalriVel.config"),
                "<DalriVelConfig><CommandServerPort>" + port + "</CommandServerPort>" +
                "<DefaultControllerAddress>127.0.0.1</DefaultControllerAddress>" +
                "<Logins><Login><User>root</User><Pass>password</Pass></Login></Logins></DalriVelConfig>");
            return port;
        }

        /// <summary>Starts file with MONO_IOMAP=all (as the README's start commands) and the extra NAME=value variables.</summary>
        public static Process Start(string file, string args, string workDir, params string[] env)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = workDir };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var e in env)
                psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            return Process.Start(psi);
        }

        /// <summary>Connects as soon as the program's command server listens.</summary>
        public static Client Connect(int port, bool login)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    var c = new Client(port);
                    if (login)
                        c.Ask("LOGIN ROOT PASSWORD", "^200 OK");
                    return c;
                }
                catch (SocketException) { if (DateTime.UtcNow > end) throw; }
            }
        }

        /// <summary>Reads a log file the program may still hold open.</summary>
        public static string ReadLog(string path)
        {
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        public static void Delete(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The service program started by mono-service from a temp copy (also its working folder),
    /// with the extra NAME=value environment variables; stopped with SIGTERM.
    /// </summary>
    internal sealed class ServiceProgram : IDisposable
    {
        public readonly string Dir, Lock, Log;
        public readonly int Port;

        public ServiceProgram(params string[] env) : this(new string[0], env)
        {
        }

        /// <summary>As above, from a copy without the files named in leftOut.</summary>
        public ServiceProgram(string[] leftOut, params string[] env)
        {
            Dir = Programs.Copy("Item.Ralvitia.CmdServer.Service");
            foreach (var f in leftOut)
                File.Delete(Path.Combine(Dir, f));
            Port = Programs.WriteConfig(Dir);
            Lock = Path.Combine(Dir, "service.lock");
            Log = Path.Combine(Dir, "itemCmdServerService.log");
            // mono-service sends the service to the background and returns.
            Programs.Start("mono-service", "-l:" + Lock + " -d:" + Dir + " " + Path.Combine(Dir, "Item.Ralvitia.CmdServer.Service.exe"), Dir, env).WaitForExit();
        }

        public Client Connect(bool login = true)
        {
            return Programs.Connect(Port, login);
        }

        /// <summary>kill -TERM $(cat LOCK); true once the service process has ended.</summary>
        public bool Stop()
        {
            int pid = int.Parse(File.ReadAllText(Lock).Trim());
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Thread.Sleep(100))
                if (Ended(pid))
                    return true;
            return false;
        }

        private static bool Ended(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Trim()[0] == 'Z'; }
            catch (IOException) { return true; }
        }

        public void Dispose()
        {
            int pid;
            if (File.Exists(Lock) && int.TryParse(File.ReadAllText(Lock).Trim(), out pid) && !Ended(pid))
                Process.Start("kill", "-KILL " + pid).WaitForExit();
            Programs.Delete(Dir);
        }
    }

    /// <summary>
    /// A WebSocket client of the command server on a raw socket: HTTP upgrade, then masked text
    /// frames out and unmasked text frames in.
    /// </summary>
    internal sealed class WsClient : IDisposable
    {
        private readonly TcpClient tcp = new TcpClient();
        private readonly NetworkStream stream;
        public readonly string Handshake;

        public WsClient(int port, string key)
        {
            tcp.Connect(IPAddress.Loopback, port);
            stream = tcp.GetStream();
            var req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(req, 0, req.Length);
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
                head.Append((char)ReadByte());
            Handshake = head.ToString();
        }

        private int ReadByte()
        {
            if (tcp.Available == 0 && !tcp.Client.Poll(10000000, SelectMode.SelectRead))
                throw new TimeoutException("no data from the server");
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("closed");
            return b;
        }

        public void Send(string text)
        {
            var payload = Encoding.ASCII.GetBytes(text);
            var mask = new byte[] { 0x12, 0x34, 0x56, 0x78 };
            var frame = new List<byte> { 0x81, (byte)(0x80 | payload.Length) };
            frame.AddRange(mask);
            frame.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i % 4])));
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// The text of the next frame.
        /// </summary>
        public string Receive()
        {
            if (ReadByte() != 0x81) throw new IOException("not a text frame");
            int len = ReadByte();
            if (len == 126) len = (ReadByte() << 8) | ReadByte();
            var text = new StringBuilder();
            for (int i = 0; i < len; i++) text.Append((char)ReadByte());
            return text.ToString();
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
