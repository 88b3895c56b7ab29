/*
 * Runs the Windows Forms message loop until the DalriVelForm window closes.
 */
using System;

namespace Item.Ralvitia.CmdServer.Application
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.Run(new DalriVelForm());
        }
    }
}
