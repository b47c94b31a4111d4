using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Timers;
using Microsoft.Win32;


namespace Jalsavex.BraronexLib
{
  //This class is made for singleton usage.
  //The reason for this is that the logging class calls can write concurrantly to file, which is not usually what we ..
  //want. Also we require a global mechanism to determine with what settings (log to windows, file, etc) we log to.
  //
  //Requirements for usage:
  //Have an EventSource already. At the moment it is 'Braronex Library' if you so choose to go about this yourself via regedit

  public class Logger
  {
    //Static logger instance
    private static Logger d_logger = new Logger();
    //Timer that flushes the log cache to file
    private Timer d_flushtimer = null;

    //Default Constructor for Logger
    public Logger()
    {
      //setup timer
      d_flushtimer = new Timer(5000);
      d_flushtimer.Elapsed += new System.Timers.ElapsedEventHandler(FlushTimerElapsed);
      d_flushtimer.Start();

      //Checking if event source exists. If not, create.
      try
      {
        if (!EventLog.SourceExists(Globals.LogSource))
        {
          EventLog.CreateEventSource(Globals.LogSource, "Application");
        }
      }
      catch (Exception ex)
      {
        logMessage(LogLevel.Warning, ex.Message);
      }
    }

    //Static Log method
    public static void Log(String message)
    {
      d_logger.logMessage(LogLevel.Info, message);
    }

    //Static Log method
    public static void Log(LogLevel level, String message)
    {
      d_logger.logMessage(level, message);
    }

    //Updates memory pool to file
    private void FlushTimerElapsed(Object sender, ElapsedEventArgs e)
    {
      if (LogToFile)
      {
        try
        {
          //Check if log file larger than maximum, if so trim it to 80%
          FileInfo logFileInfo = new FileInfo(LogFile);
          if (logFileInfo.Exists && logFileInfo.Length > MaximumLogFileSize * 1024 * 1024)
          {
            string filename = LogFile + ".bak";
            File.Delete(filename);
            File.Move(LogFile, filename);

            StreamReader input = File.OpenText(filename);
            StreamWriter output = File.CreateText(LogFile);
            long lengthPoint = (long)(MaximumLogFileSize * 1024 * 1024 * .8);
            if (lengthPoint >= input.BaseStream.Length) { lengthPoint = input.BaseStream.Length - 1; }
            input.BaseStream.Seek(-lengthPoint, System.IO.SeekOrigin.End);
            output.Write(input.ReadToEnd());
            output.Flush();
            output.Close();
            input.Close();

            File.Delete(filename);
          }

          using (FileStream log = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read))
          {
            StreamWriter file = new StreamWriter(log);
            lock (d_logcache)
            {
              while (d_logcache.Count > 0)
              {
                file.WriteLine(d_logcache[0]);
                d_logcache.RemoveAt(0);
              }
            }
            file.Flush();
            log.Flush();
          }
        }
        catch (Exception) { }
      }
    }

    //Destructor
    ~Logger()
    {
      d_flushtimer.Stop();
      FlushTimerElapsed(this, null);
    }

    //Member variables

    private List<string> d_logcache = new List<string>();

    //Main Log Method
    public void logMessage(LogLevel level, String message)
    {
      if (LogToFile)
      {
        lock (d_logcache) { d_logcache.Add(DateTime.Now.ToString() + "  " + level.ToString() + ": " + message); }
      }
      if (LogToWindows)
      {
        try
        {
          EventLog.WriteEntry(Globals.LogSource, message, getEventLogType(level));
        }
        catch (Exception)
        {
          Debugger.Log(5, "SAF", "Failed to log to windows...");
        }
      }
    }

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

    //Log File size in MB
    public int MaximumLogFileSize
    {
      get
      {
        try
        {
          using (RegistryKey key =
              Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
          {
            if (key != null)
            {
              int maxlogsize = (int)key.GetValue("MaximumLogSize", 10);
              if (maxlogsize < 1) { maxlogsize = 1; }
              return maxlogsize;
            }
            return 10;
          }
        }
        catch (Exception) { return 10; }
      }
    }

    public bool LogToWindows
    {
      get
      {
        try
        {
          using (RegistryKey key =
              Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
          {
            if (key != null)
            {
              int logging = (int)key.GetValue("EventLogging", 0);
              if (logging != 0) { return true; }
              return false;
            }
            return false;
          }
        }
        catch (Exception) { return true; }
      }
    }

    public bool LogToFile
    {
      get
      {
        try
        {
          using (RegistryKey key =
              Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
          {
            if (key != null)
            {
              int logging = (int)key.GetValue("FileLogging", 1);
              if (logging != 0) { return true; }
              return false;
            }
            return true;
          }
        }
        catch (Exception) { return true; }
      }
    }

    //Path to logfile
    public string LogFile
    {
      get
      {
        try
        {
          using (RegistryKey key =
              Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
          {
            if (key != null)
            {
              try
              {
                return Path.GetFullPath((string)key.GetValue("LogFile", System.Environment.SystemDirectory + "\\catsaflecservice.log"));
              }
              catch (Exception)
              {
                return Path.GetFullPath(System.Environment.SystemDirectory + "\\catsaflecservice.log");
              }
            }
            return Path.GetFullPath(System.Environment.SystemDirectory + "\\catsaflecservice.log");
          }
        }
        catch (Exception) { return "c:\\catsaflecservice.log"; }
      }
    }
  }
}
