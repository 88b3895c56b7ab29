/*
 * Runs a DalriVel on a background thread for as long as this window is open, and writes start,
 * stop and error lines to a log file in the user's documents folder. Showing the window replaces
 * the log file and starts the heartbeat thread. Closing the window raises the stop flag and closes
 * the log. The UI thread and the heartbeat thread share the stop flag and the log writer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using static System.Environment;

namespace Item.Ralvitia.CmdServer.Application
{
    /// <summary>
    /// Window whose only job is to host a background loop that keeps a DalriVel running and
    /// logs its lifecycle to a text file in the user's documents folder.
    /// </summary>
    public class DalriVelForm : Form
    {
        private FileStream m_logfile = null;
        private StreamWriter m_logwriter = null;
        private Thread HeartbeatThread = null;
        /// <summary>
        /// Written by the UI thread and read by the heartbeat thread; raising it ends both loops in
        /// HeartbeatLoop once the current Heartbeat call returns.
        /// </summary>
        private bool stop = false;
        private DalriVel Server = null;
        private IContainer components = null;
        private PictureBox pictureBox1;

        public DalriVelForm()
        {
            InitializeComponent();
        }

        private void DalriVelForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // Deleting first gives each run a fresh log, and any failure to delete is ignored.
                File.Delete(GetFolderPath(SpecialFolder.Personal, SpecialFolderOption.DoNotVerify)+"\\Item.Ralvitia.CmdServer.Service_log.txt");
            }
            catch { } // ignored

            m_logfile = new FileStream(GetFolderPath(SpecialFolder.Personal, SpecialFolderOption.DoNotVerify) + "\\Item.Ralvitia.CmdServer.Service_log.txt", FileMode.OpenOrCreate, FileAccess.Write);
            m_logwriter = new StreamWriter(m_logfile);
            m_logwriter.BaseStream.Seek(0, SeekOrigin.Begin);

            UpdateLog(DateTime.UtcNow.ToString("HH:mm:ss") + " Item.Ralvitia.CmdServer.Service: Service Starting...");

            stop = false;
            HeartbeatThread = new Thread(new ThreadStart(HeartbeatLoop));
            HeartbeatThread.Priority = ThreadPriority.Normal;
            HeartbeatThread.Name = "Item.Ralvitia.CmdServer Heartbeat";
            HeartbeatThread.Start();
        }

        private void DalriVelForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            stop = true;
            UpdateLog(DateTime.UtcNow.ToString("HH:mm:ss") + " Item.Ralvitia.CmdServer.Service: Service Stopping...");

            m_logwriter.Close();
            m_logfile.Close();
        }

        private void HeartbeatLoop()
        {
            // Counts failures since the last successful heartbeat; each success resets it to zero.
            int error_count = 0;
            while (!stop)
            {
                try
                {
                    Server = new DalriVel();
                    while (!stop)
                    {
                        Server.Heartbeat();
                        error_count = 0;
                    }
                    // Reached only after stop is raised, so a normal shutdown destroys the server
                    // once.
                    Server.Destroy();
                }
                catch (Exception ex)
                {
                    if (Server != null)
                    {
                        // A server that fails again while being destroyed must not end the thread,
                        // and once destroyed it is not destroyed again on the next failure.
                        try { Server.Destroy(); } catch { } // ignored
                        Server = null;
                    }
                    UpdateLog("Exception: " + DateTime.UtcNow.ToString("HH:mm:ss") + " " + ex.Message);
                    error_count++;

                    Thread.Sleep(1000);
                    // For example, 101 failures in a row with no successful heartbeat between them
                    // bring the count to 101 and end the thread, after about 101 seconds of
                    // one-second waits.
                    if (error_count > 100)
                    {
                        break;
                    }
                }
            }
        }

        private void UpdateLog(string message)
        {
            try
            {
                m_logwriter.WriteLine(message);
                // Flushing after every line keeps the file current, and a failed write is
                // swallowed so logging never throws into the heartbeat thread or the close
                // handler.
                m_logwriter.Flush();
            }
            catch { } // ignored
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed-border white window holding one zoomed picture from the form's resources,
        /// and wires Shown and FormClosing, so the thread starts only when the window is shown.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DalriVelForm));
            pictureBox1 = new PictureBox();
            ((ISupportInitialize)pictureBox1).BeginInit();
            this.SuspendLayout();

            pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pictureBox1.BackColor = Color.White;
            pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.Location = new Point(28, 29);
            pictureBox1.Margin = new Padding(15, 15, 15, 15);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Padding = new Padding(15, 15, 15, 15);
            pictureBox1.Size = new Size(554, 180);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;

            this.AutoScaleDimensions = new SizeF(9f, 20f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(610, 238);
            this.Controls.Add(pictureBox1);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimumSize = new Size(636, 298);
            this.Name = "DalriVelForm";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "RALVITIA Command Server";
            this.FormClosing += new FormClosingEventHandler(DalriVelForm_FormClosing);
            this.Shown += new EventHandler(DalriVelForm_Shown);

            ((ISupportInitialize)pictureBox1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
