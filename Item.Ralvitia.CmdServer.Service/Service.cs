/*
 * Runs a Windows service that hosts a DalriVel server on a background heartbeat thread and logs
 * its progress to a file next to the executable. OnStart recreates the log and starts the thread.
 * The thread builds a server and calls Heartbeat over and over until the stop flag is set. After a
 * failure it destroys the server, waits a second and builds a new one. OnStop sets the flag and
 * closes the log.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Threading;

namespace Item.Ralvitia.CmdServer.Service
{
    public class Service : ServiceBase
    {
        private FileStream m_logfile = null;
        private StreamWriter m_logwriter = null;

        private Thread HeartbeatThread;
        private bool stop = false;
        private DalriVel Server;

        private string BaseDir;

        private IContainer components = null;

        public Service()
        {
            InitializeComponent();

            // Set after InitializeComponent, which assigns a different name that this line
            // replaces.
            this.ServiceName = "item.CmdServer.Service";
            BaseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Makes relative paths used later in the process resolve against the executable's
            // directory.
            Directory.SetCurrentDirectory(BaseDir);
        }

        protected override void OnStart(string[] args)
        {
            var logFileName = BaseDir + "\\itemCmdServerService.log";

            try
            {
                // Each start begins with an empty log; without the delete, OpenOrCreate would
                // write over the start of the old file and leave its tail. A failed delete is
                // ignored.
                File.Delete(logFileName);
            }
            catch (Exception)
            {
            }

            try
            {
                m_logfile = new FileStream(logFileName, FileMode.OpenOrCreate, FileAccess.Write);
                m_logwriter = new StreamWriter(m_logfile);
                m_logwriter.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                // With no writer, UpdateLog writes nothing, so the service runs without a log.
                m_logfile = null;
                m_logwriter = null;
            }

            UpdateLog(DateTime.UtcNow.ToString("HH:mm:ss") + " item.CmdServer.Service: Service Starting...");

            stop = false;
            HeartbeatThread = new Thread(HeartbeatLoop);
            HeartbeatThread.Priority = ThreadPriority.Normal;
            HeartbeatThread.Name = "itemCmdServer Heartbeat";
            HeartbeatThread.Start();
        }

        protected override void OnStop()
        {
            // The heartbeat thread sees this after its current Heartbeat call returns and then
            // destroys the server.
            stop = true;
            UpdateLog(DateTime.UtcNow.ToString("HH:mm:ss") + " item.CmdServer.Service: Service Stopping...");

            if (m_logwriter != null) m_logwriter.Close();
            if (m_logfile != null) m_logfile.Close();
        }

        private void HeartbeatLoop()
        {
            var startAttempts = 0;

            while (!stop)
            {
                try
                {

                    Server = new DalriVel();

                    while (!stop)
                    {
                        Server.Heartbeat();
                        // Only back-to-back failures count toward the give-up limit.
                        startAttempts = 0;
                    }

                    Server.Destroy();
                }
                catch (Exception ex)
                {
                    // Server is null if this construction threw.
                    if(Server != null)
                    {
                        // A server that fails again while being destroyed must not end the thread,
                        // and once destroyed it is not destroyed again on the next failure.
                        try { Server.Destroy(); } catch { }
                        Server = null;
                    }

                    UpdateLog("Exception: " + DateTime.UtcNow.ToString("HH:mm:ss") + " " + ex.Message);
                    startAttempts++;

                    Thread.Sleep(1000);

                    // After 101 failures in a row, about 101 seconds, the thread ends without
                    // stopping the service.
                    if (startAttempts > 100)
                        break;

                }
            }
        }

        private void UpdateLog(string message)
        {
            try
            {
                if (m_logwriter != null)
                {
                    m_logwriter.WriteLine(message);
                    // Flushing each line keeps the log readable while the service runs; write
                    // errors are swallowed.
                    m_logwriter.Flush();
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
