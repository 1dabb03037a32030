/*
 * Runs the remote database packaging as its own process: it takes the locker file path from the
 * first argument or a default name, logs it, and reports the outcome through the process exit
 * code.
 */
using Act.Framework.Synchronization;
using Act.Framework.Zip;
using System;
using System.Diagnostics;

namespace Act.Framework.SyncCreation.Elevator
{
    class Program
    {
        static void Main(string[] args)
        {
            string lockerFile = (args != null && args.Length > 0) ? args[0] : "DBRemoteLocker";
            EventLog.WriteEntry("ActSyncCreationElevator", "Param is " + lockerFile, EventLogEntryType.Information);
            RDBPackager rdbp = new RDBPackager();
            try
            {
                // A false result and an exception both give exit code 1, and only success gives 0.
                Environment.ExitCode = rdbp.PackageRemoteDatabase(lockerFile) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                EventLog.WriteEntry("ActSyncCreationElevator", String.Format("Problem was {0} - {1}", ex.Message, lockerFile), EventLogEntryType.Information);
            }
        }
    }
}
