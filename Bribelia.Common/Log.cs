using System;
using System.IO;

namespace Bribelia.Common
{
 // A singleton class that provides log facilities.
 public static class Log
 {
  // Maximum log size (1 MB).
  const int MaxLogSize = 1048576;

  // Log writer, opened once a day.
  static StreamWriter logWriter;
  static DateTime logDate;

  // Object synchronization variables.
  static Object lockObject = new Object();

  // Write a log message with the specified format and parameters.
  public static void Write(
   Severity severity,
   string format,
   params object[] arg)
  {
   // Everything below runs under one lock, so day rollover, the size checks and the writes from
   // different threads never interleave.
   lock (lockObject)
   {
    DateTime now = DateTime.Now;

    // The file is reopened whenever the calendar date changes, including the first call when
    // logDate still holds its default, so each day gets its own file.
    if (logDate != now.Date)
    {
     if (logWriter != null) logWriter.Dispose();

     logDate = now.Date;
     try
     {
      string logFileName = BaseApplication.GetDataPath(
       string.Format("logs\\{0:yyyyMMdd}.log", now),
       true);
      logWriter = new StreamWriter(logFileName, true);
      // A file already at 1048576 bytes from an earlier run leaves logging off for the rest of
      // that day.
      if (logWriter.BaseStream.Length >= MaxLogSize)
      {
       logWriter.Dispose();
       logWriter = null;
      }
     }
     catch
     {
      // logDate is already set, so a failed open is not retried until the next day.
      logWriter = null;
     }
    }

    if (logWriter != null)
    {
     try
     {
      logWriter.WriteLine(
       "******** {0:yyyy-MM-dd HH:mm:ss} **** {1} ********",
       now, severity);

      try
      {
       // A bad format string is logged as raw text, so one malformed message does not turn logging
       // off.
       logWriter.WriteLine(format, arg);
      }
      catch (FormatException)
      {
       logWriter.WriteLine(
        "Invalid log message format: \"{0}\".",
        format);
      }

      logWriter.WriteLine();
      logWriter.Flush();
      if (logWriter.BaseStream.Length >= MaxLogSize)
      {
       // Maximum log size reached, disable logging.
       logWriter.WriteLine(
        "******** Maximum log size reached, logging disabled ********");
       logWriter.Dispose();
       logWriter = null;
      }
     }
     catch
     {
      // Any other write failure turns logging off until the date changes.
      logWriter.Dispose();
      logWriter = null;
     }
    }
   }
  }

  // Write an exception into log.
  public static void Write(Exception ex)
  {
   Write(Severity.Critical, "{0}", ex);
  }

  // Close the log file if opened.
  public static void Close()
  {
   lock (lockObject)
   {
    // logDate is kept, so Write on the same day will not reopen the file.
    if (logWriter != null)
    {
     logWriter.Dispose();
     logWriter = null;
    }
   }
  }
 }
}
