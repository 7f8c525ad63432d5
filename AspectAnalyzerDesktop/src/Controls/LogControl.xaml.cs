/*
 * Receives log messages from other nodes over a TCP listener, writes each one to the shared log
 * file and shows recent errors in the log area. Each received buffer is deserialized into a
 * MessageLog through a binder that limits the allowed types. It is formatted as
 * address;timestamp;type;message and appended under Logger.FileLock. Once the file reaches the
 * size limit it is moved into an Archive folder. The display text is built in the receive callback
 * and handed to the dispatcher. MainWindow calls CloseListner when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AspectAnalyzerCommon;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Common;
using System.Windows.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for LogControl.xaml
    /// </summary>
    public partial class LogControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lines waiting to be written. With MaxBufferSize at 1, each message is flushed as soon as
        /// it arrives.
        /// </summary>
        List<string> LogBuffer = new List<string>();
        /// <summary>
        /// Holds only Error messages, at most MaxLogLines entries. When a 15th arrives, the oldest
        /// is dropped.
        /// </summary>
        LinkedList<string> LogAreaBuffer = new LinkedList<string>();
        int MaxLogLines = 14;
        int MaxBufferSize = 1;
        /// <summary>
        /// Size in bytes (10 × 1024 × 1024) at which the log file is archived.
        /// </summary>
        long MaxFileSize = 10485760; //10 MB
        TCPModule listiner = new TCPModule();

        public LogControl()
        {
            InitializeComponent();
            // Listening starts when the control is built, so messages are received and written to
            // the file even while the Log page is not shown.
            listiner.StartReceive(LogQueue_ReceiveCompleted, 5000);

        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        public void CloseListner()
        {
            listiner.StopListner();
        }

        private void LogQueue_ReceiveCompleted(byte[] data, string RemoteAddr)
        {
            try
            {
                if (data != null && data.Length > 0)
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new MessageLogBinder();
                    MemoryStream stream = new MemoryStream(data);

                    // The binder rejects any type outside its allowed set. The resulting exception
                    // lands in the catch below.
                    MessageLog received = (MessageLog)formatter.Deserialize(stream);

                    string formattedMessage = RemoteAddr + ";" + received.Timestamp.ToString() + ";" + received.LogType + ";" + received.Message;

                    if (received.LogType == LogTypes.Error)
                    {
                        LogAreaBuffer.AddLast(formattedMessage + "\r\n\r\n");
                        if (LogAreaBuffer.Count > MaxLogLines)
                            LogAreaBuffer.RemoveFirst();
                    }

                    LogBuffer.Add(formattedMessage);

                    // The append, the size check and the move happen under one lock. Other code
                    // taking Logger.FileLock cannot write between them.
                    lock (Logger.FileLock)
                    {
                        if (LogBuffer.Count >= MaxBufferSize)
                        {
                            File.AppendAllLines(Globals.logfilename, LogBuffer);
                            LogBuffer.Clear();
                        }

                        // The size is checked after the flush, so the message that crosses the
                        // limit still goes into the old file before it is moved. The next append
                        // creates a fresh file.
                        FileInfo LogFile = new FileInfo(Globals.logfilename);
                        if (LogFile.Length >= MaxFileSize)
                        {
                            if (!Directory.Exists("Archive"))
                                Directory.CreateDirectory("Archive");

                            // The archive name uses the current time to the second, in the form
                            // Archive\Log_yyyyMMddHHmmss.txt.
                            File.Move(Globals.logfilename, "Archive\\Log_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                        }
                    }

                    // The text is rebuilt from the whole error buffer on every message, errors or
                    // not. Each entry is followed by a blank line.
                    string LogToPrint = "";

                    foreach (string s in LogAreaBuffer)
                        LogToPrint += s;
                    Action A = new Action(() =>
                    {
                        LogArea.Text = LogToPrint;
                    });

                    // The lambda captures the finished string, not the buffer. The UI thread
                    // assigns it at ContextIdle priority, once higher-priority work is done.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, A);

                }
            }
            catch (Exception e)
            {
                // Any failure, including a type rejected by the binder, is logged locally as an
                // Error instead of propagating into the listener.
                Logger.Log(e.Message, LogTypes.Error);
            }
        }

        /// <summary>
        /// Restricts deserialization of received log messages to the message type and simple values.
        /// </summary>
        sealed class MessageLogBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the type by name and assembly. It allows MessageLog itself plus primitives,
            /// enums, string, DateTime, TimeSpan, decimal and Guid. A type that cannot be resolved,
            /// or any other type, throws SerializationException, which aborts Deserialize.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null)
                {
                    if (type == typeof(MessageLog))
                        return type;

                    if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime)
                        || type == typeof(TimeSpan) || type == typeof(decimal) || type == typeof(Guid))
                        return type;
                }

                throw new SerializationException("Unexpected type in log message: " + typeName);
            }
        }
    }
}
