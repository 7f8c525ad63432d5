/*
 * Appends timestamped, semicolon-separated lines to a log file under one shared lock. Once the
 * file reaches 10 MB it is moved into an Archive folder, so the next call starts a new file.
 * LogItem holds the parts of one entry as strings.
 */
using System;
using System.IO;

namespace Common
{
    public enum LogTypes : int
    {
        Info,
        Warning,
        Error
    }


    public class Logger
    {
        public static string LogQueue = "LogQueue";
        public static string Sender = "localhost";
        public static string Receiver = "localhost";

        public static string Filename = "Log.txt";
        /// <summary>
        /// There is one lock for all files, so calls that write to different files still wait for
        /// each other.
        /// </summary>
        public static object FileLock = 1;
        static long MaxFileSize = 10 * 1024 * 1024;//10MB

        /// <summary>
        /// The Filename parameter hides the static Filename field, which this method never reads.
        /// </summary>
        public static void Log(string msg, LogTypes type, string Filename = "Log.txt")
        {
            lock (FileLock)
            {
                if (File.Exists(Filename))
                {
                    File.AppendAllText(Filename, String.Format("{0};{1};{2}"
                        + "\r\n",
                        DateTime.Now, type.ToString(), msg));
                }
                else
                {
                    File.WriteAllText(Filename, String.Format("{0};{1};{2}"
                        + "\r\n",
                        DateTime.Now, type.ToString(), msg));
                }

                FileInfo fileInfo = new FileInfo(Filename);
                if (fileInfo.Length >= MaxFileSize)
                {
                    if (!Directory.Exists("Archive"))
                    {
                        Directory.CreateDirectory("Archive");
                    }
                    // Archive is resolved against the current working directory, not the log
                    // file's folder. Archive names have one-second resolution, and File.Move
                    // throws if that name already exists.
                    File.Move(Filename, String.Format("Archive\\Log_{0}.txt", DateTime.Now.ToString("yyyyMMddHHmmss")));
                }
            }

        }
    }

    public class LogItem
    {
        public string IP;
        public string Time;
        public string Type;
        public string Msg;
    }

}
