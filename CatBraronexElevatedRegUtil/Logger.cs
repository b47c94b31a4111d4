/*
 * Buffers log lines in memory and writes them to a file every five seconds from a timer,
 * optionally mirroring each line to the Windows Application event log. The static Log methods
 * create a single shared instance on first use. logMessage queues a line on the caller's thread
 * while the timer thread drains the queue, and both lock the queue. The logging switches, the file
 * path and the size limit are reread from the CatBraronex registry key on every use, so values the
 * form writes take effect on the next call. When the file grows past the limit, the timer keeps
 * only its most recent 80 percent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Timers;
using Microsoft.Win32;
using System.Diagnostics;


namespace CatBraronexElevatedRegUtil
{
    /// <summary>
    /// Member names appear in each file line, and getEventLogType maps each member to an event log
    /// entry type.
    /// </summary>
    public enum LogLevel
    {
        Info = 1,
        Warning = 3,
        Error = 4
    }

    public class Logger
    {
        /// <summary>
        /// Shared instance, created on the first Log call.
        /// </summary>
        private static Logger d_logger = null;
        /// <summary>
        /// Lines waiting for the next flush; every access takes a lock on this list.
        /// </summary>
        private List<string> d_logcache = new List<string>();
        private Timer d_flushtimer;

        /// <summary>
        /// Shortcut that logs at Info level.
        /// </summary>
        public static void Log(String message)
        {
            if (d_logger == null)
                d_logger = new Logger();
            d_logger.logMessage(LogLevel.Info, message);
        }

        public static void Log(LogLevel level, String message)
        {
            if (d_logger == null)
            {
                d_logger = new Logger();
            }
            d_logger.logMessage(level, message);
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the cache is
        /// locked. Creating an event source needs administrator rights, and a failure is recorded
        /// through logMessage as a warning.
        /// </summary>
        public Logger()
        {
            this.d_flushtimer = new Timer();
            this.d_flushtimer.Interval = 5000;
            this.d_flushtimer.Elapsed += new ElapsedEventHandler(this.FlushTimerElapsed);
            this.d_flushtimer.Start();
            try
            {
                if (!EventLog.SourceExists(Globals.LogSource))
                {
                    EventLog.CreateEventSource(Globals.LogSource, "Application");
                }
            }
            catch (Exception exception)
            {
                this.logMessage(LogLevel.Warning, exception.Message);
            }
        }

        /// <summary>
        /// Runs every five seconds and once more from the finalizer. For example, with
        /// MaximumLogSize 10 the file is trimmed once it exceeds 10,485,760 bytes, and the last
        /// 8,388,608 bytes go to a fresh file, so the first kept line may start partway through.
        /// </summary>
        private void FlushTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {

                FileInfo logfileinfo = new FileInfo(LogFile);
                if ((logfileinfo.Exists) && (logfileinfo.Length > (MaximumLogFileSize * 1024 * 1024)))
                {
                    // Make backup of log
                    string backupfile = LogFile + ".bak";
                    // File.Delete does not throw when the file is absent, so this only clears a
                    // leftover backup.
                    File.Delete(backupfile);
                    File.Move(LogFile, backupfile);

                    // Reduce log size
                    StreamReader oldlog = File.OpenText(backupfile);
                    StreamWriter newlog = File.CreateText(LogFile);

                    long offset = (long)(MaximumLogFileSize * 1024 * 1024 * 0.8);
                    if (offset >= oldlog.BaseStream.Length)
                    {
                        // Keeps the backward seek inside the stream; the size check above normally
                        // already makes offset smaller than the length.
                        offset = oldlog.BaseStream.Length - 1;
                    }
                    oldlog.BaseStream.Seek(-offset, SeekOrigin.End);
                    newlog.Write(oldlog.ReadToEnd());
                    newlog.Flush();
                    newlog.Close();
                    oldlog.Close();

                    // Delete the backup
                    File.Delete(backupfile);
                }

                // The file is opened before the queue is drained, so if opening fails the queued
                // lines stay cached and are retried on the next tick. All errors in this method
                // are swallowed.
                using (FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    StreamWriter sw = new StreamWriter(fs);
                    // Drains the queue front to back so lines keep their order; the lock keeps out
                    // concurrent logMessage calls from the UI thread.
                    lock (d_logcache)
                    {
                        while (d_logcache.Count > 0)
                        {
                            sw.WriteLine(d_logcache[0]);
                            d_logcache.RemoveAt(0);
                        }
                    }
                    sw.Flush();
                    fs.Flush();
                }
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Stops the timer and flushes what is still queued; lines logged after the last tick reach
        /// the file only through this call.
        /// </summary>
        ~Logger()
        {
            this.d_flushtimer.Stop();
            this.FlushTimerElapsed(this, null);
        }

        /// <summary>
        /// Each call reads both switches from the registry. A file line is the local time in the
        /// current culture's format, two spaces, the level name, a colon and the message. Event log
        /// failures go only to an attached debugger.
        /// </summary>
        public void logMessage(LogLevel level, String message)
        {
            if (LogToFile)
            {
                lock (d_logcache)
                {
                    this.d_logcache.Add(DateTime.Now + "  " + level + ": " + message);
                }
            }

            if (LogToWindows)
            {
                try
                {
                    EventLog.WriteEntry(Globals.LogSource, message, this.getEventLogType(level));
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Debugger.Log(5, "SAF", "Failed to log to windows...");
                }
            }
        }

        /// <summary>
        /// Any value outside the three members, such as (LogLevel)2, falls through to Information.
        /// </summary>
        private EventLogEntryType getEventLogType(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Info:
                    return EventLogEntryType.Information;

                case LogLevel.Warning:
                    return EventLogEntryType.Warning;

                case LogLevel.Error:
                    return EventLogEntryType.Error;
            }
            return EventLogEntryType.Information;
        }

        /// <summary>
        /// Limit in megabytes. It defaults to 10 when the key or value is missing, and 0 or a
        /// negative number becomes 1. A value that is not a DWORD fails the int cast and also
        /// yields 10.
        /// </summary>
        public int MaximumLogFileSize
        {
            get
            {
                try
                {
                    using (RegistryKey braronexKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
                    {
                        if (braronexKey != null)
                        {
                            int maxlogsize = (int)braronexKey.GetValue("MaximumLogSize", 10);
                            if (maxlogsize < 1)
                            {
                                maxlogsize = 1;
                            }
                            return maxlogsize;
                        }
                        else
                        {
                            return 10;
                        }
                    }
                }
                catch (Exception exc)
                {
                    return 10;
                }
            }
        }

        /// <summary>
        /// On when EventLogging is nonzero and off when it or the key is missing; an error while
        /// reading, such as a non-DWORD value, turns it on.
        /// </summary>
        public bool LogToWindows
        {
            get
            {
                try
                {

                    using (RegistryKey braronexKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
                    {
                        if (braronexKey != null)
                        {
                            int logging = (int)braronexKey.GetValue("EventLogging",0);
                            if (logging != 0)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch (Exception exc)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Defaults to on: a missing key, a missing value or a read error all give true, and only a
        /// stored 0 turns file logging off. The form never writes FileLogging.
        /// </summary>
        public bool LogToFile
        {
            get
            {
                try
                {
                    using (RegistryKey braronexKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
                    {
                        if (braronexKey != null)
                        {
                            int logging = (int)braronexKey.GetValue("FileLogging", 1);
                            if (logging != 0)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                catch (Exception exc)
                {
                    return true;
                }
            }
        }


        /// <summary>
        /// The inner catch covers a non-string value or a path that GetFullPath rejects, falling
        /// back to the system-directory file. The outer catch covers failures opening the key and
        /// returns a fixed path at the root of drive C.
        /// </summary>
        public string LogFile
        {
            get
            {
                try
                {
                    using (RegistryKey braronexKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
                    {
                        if (braronexKey != null)
                        {
                            try
                            {
                                // Read from the CatBraronex key that the form writes to.
                                // Default is saflecwrapper.log in the system directory.
                                string logfile = (string)braronexKey.GetValue("LogFile", Environment.SystemDirectory + "\\saflecwrapper.log");
                                return (Path.GetFullPath(logfile));
                            }
                            catch (Exception e)
                            {
                                return (Path.GetFullPath(Environment.SystemDirectory + "\\saflecwrapper.log"));
                            }
                        }
                        else
                        {
                            return Path.GetFullPath(Environment.SystemDirectory + "\\saflecwrapper.log");
                        }
                    }
                }
                catch (Exception exc)
                {
                    return "c:\\saflecwrapper.log";
                }
            }
        }

       
    }
    class Globals
    {
       
        /// <summary>
        /// Event source name used both when registering with the Application log and for every
        /// entry written.
        /// </summary>
        public static string LogSource = "CatSaf Elevated Utility";
    }
}
