/*
 * Keeps the application to a single running instance. At startup it tries to take a named OS lock,
 * held in a static field for the life of the process. When another process already holds it, this
 * process forwards the full paths of any command-line files to that instance over inter-process
 * messaging, brings that instance to the front and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using PortableLumberGrader.Model;
using static PortableLumberGrader.Model.InterProcessComm;

namespace PortableLumberGrader
{
    public partial class App : Application
    {
        private static readonly OSLock osLock = new OSLock(SingleInstanceLockID);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // A false result means another process holds the lock, so arguments that are not
                // existing files are dropped before sending.
                if (!osLock.AcquireWithoutWait())
                {
                    List<string> filesToOpen = e.Args.Where(a => File.Exists(a)).Select(f => Path.GetFullPath(f)).ToList();

                    Sender ipcSender = new Sender(SingleInstanceMessageID);
                    filesToOpen.ForEach(fp => ipcSender.Send(fp));

                    Process otherInstance = InterProcessComm.GetOtherProcessInstances().FirstOrDefault();
                    InterProcessComm.BringToFront(otherInstance);

                    Environment.Exit(0);
                }
            }
            catch (Exception exc)
            {
                View.MainWindow.HandleException(exc);
            }
        }

        private const string SingleInstanceLockID = "zennorio_portablelumbergrader_414cf26cb0b14005b10406177509e47c";
        internal const string SingleInstanceMessageID = "zennorio_portablelumbergrader_a1c702dd4e8e4a0899f3b3ba7886b3ad";
    }
}
