/*
 * Writes leveled, timestamped text lines to a per-day log file inside a given directory and
 * switches to a fresh file when the day changes or the current file reaches a byte limit. Each
 * switch also deletes `.log` files whose date-based names are older than the rotation period.
 * `Write` holds a mutex, so lines from concurrent callers don't interleave with a file switch.
 * Failures anywhere are rethrown as a plain `Exception` whose `Data["ErrorText"]` carries the
 * message prefixed with "Log: ", which the service's start-up handler reads.
 */
using System;
using System.IO;
using System.Threading;

namespace ADSync_CGP
{
    public class Log : IDisposable
    {
        private StreamWriter writer;
        private int logLevel;
        private string logDir;
        private string fileName;
        private DateTime curLogTime;
        /// <summary>
        /// An unnamed mutex, so it only serializes `Write` calls within this process.
        /// </summary>
        private Mutex mutex = new Mutex();
        private long sizeLimit;
        private int rotationPeriod;

        /// <summary>
        /// Always throws. An empty or null message is replaced by "NULL STRING" so `ErrorText` is
        /// never empty.
        /// </summary>
        private void ThrowException(string errorText)
        {
            Exception exc = new Exception();
            if (string.IsNullOrEmpty(errorText)) errorText = "NULL STRING";
            exc.Data.Add("ErrorText", "Log: " + errorText);
            throw exc;
        }

        private void InitWriter()
        {
            // The previous writer is closed before a new one is opened, so a switch never leaves
            // two handles on log files. Append mode keeps whatever an existing file of the same
            // name already holds.
            if (writer != null && writer.BaseStream != null) writer.Close();

            try
            {
                writer = new StreamWriter(fileName, true);
                // Each line is flushed at once, so the file length that `CheckSizeLimit` reads
                // matches what has been written.
                writer.AutoFlush = true;
            }
            catch (Exception exc) { ThrowException(exc.Message); }
        }

        private bool CheckSizeLimit()
        {
            // A file that does not exist yet never counts as full, so a new day's file is always
            // opened under the plain daily name.
            if (!File.Exists(fileName)) return false;
            
            long size = 0;
            try 
            {
                size = new FileInfo(fileName).Length;
            }
            catch (Exception exc) { ThrowException(exc.Message); }

            return size >= sizeLimit;
        }

        /// <summary>
        /// The name is `yyyy-MM-dd.log` for the current day. If that file is already at the limit,
        /// the name becomes `yyyy-MM-dd_HH-mm.log`, so every further rollover within the same
        /// minute reopens that same minute file.
        /// </summary>
        private void InitFileName()
        {
            curLogTime = DateTime.Now;
            fileName = Path.Combine(logDir, curLogTime.ToString("yyyy-MM-dd") + ".log");
            try
            {
                if (CheckSizeLimit())
                {
                    fileName = Path.Combine(logDir, curLogTime.ToString("yyyy-MM-dd_HH-mm") + ".log");
                }
            }
            catch (Exception exc) { ThrowException(exc.Message); }
        }

        /// <summary>
        /// Reads the file name's first ten characters as `yyyy-MM-dd`, and returns false if any
        /// part is not a number, so such files are kept. The age is measured from midnight of that
        /// date to `curLogTime`. For example, with a period of 7, a file dated seven days back is
        /// 7.5 days old at noon and is deleted.
        /// </summary>
        private bool CheckLogFileAge(string name)
        {
            int year;
            if (!Int32.TryParse(name.Substring(0, 4), out year)) return false;

            int month;
            if (!Int32.TryParse(name.Substring(5, 2), out month)) return false;

            int day;
            if(!Int32.TryParse(name.Substring(8, 2), out day)) return false;

            DateTime logTime = new DateTime(year, month, day);

            if ((curLogTime - logTime).TotalDays > rotationPeriod) return true;

            return false;
        }

        /// <summary>
        /// Only called from `Write`, right after a file switch, and only looks at `*.log` in the
        /// log directory itself.
        /// </summary>
        private void RotateLogFiles()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(logDir);
            FileInfo[] logFiles = dirInfo.GetFiles("*.log");

            foreach (FileInfo logFile in logFiles)
            {
                if (CheckLogFileAge(logFile.Name)) File.Delete(logFile.FullName);
            }
        }

        /// <summary>
        /// `limit` is compared against the file length in bytes. `period` is in days.
        /// </summary>
        public Log(string dir, int level, long limit, int period)
        {
            logDir = dir;
            logLevel = level;
            sizeLimit = limit;
            rotationPeriod = period;

            try
            {
                InitFileName();
                InitWriter();
            }
            catch (Exception exc) { ThrowException(exc.Message); }
        }

        /// <summary>
        /// Lines whose level is numerically greater than the configured level are dropped, so 0 is
        /// the most important. A non-null `record_id` is inserted as a `[id]` tag after the level.
        /// </summary>
        public void Write(int level, string msg, string record_id = null)
        {
            if (level > logLevel) return;

            try
            {
                mutex.WaitOne();

                // A date change or a full file triggers a new name, a new writer and a cleanup
                // pass, in that order, before the line is written.
                if (DateTime.Now.Day > curLogTime.Day || DateTime.Now.Month > curLogTime.Month || DateTime.Now.Year > curLogTime.Year || CheckSizeLimit())
                {
                    InitFileName();
                    InitWriter();
                    RotateLogFiles();
                }

                if (record_id == null) 
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss.fff ") + level.ToString() + ": " + msg);
                else 
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss.fff ") + level.ToString() + ": [" + record_id + "] " + msg);
            }
            catch (Exception exc) { ThrowException(exc.Message); }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Closes the writer. A `Write` call after this reaches a closed writer and is reported
        /// through `ThrowException`.
        /// </summary>
        public void Dispose()
        {
            try 
            {
                writer.Close();
            }
            catch (Exception exc) { ThrowException(exc.Message); }
        }
    }
}
