/*
 * Sends and receives raw byte blocks over TCP, one connection per block: the sender connects,
 * writes and closes, and the receiver takes the end of the stream as the end of the message.
 * StartReceive runs an accept loop on its own thread. Each accepted socket goes into a shared
 * list, and a new handler thread takes the oldest socket, reads it to the end, and passes the
 * bytes and the sender's IP to the registered callback. The static Exitpp flag stops the loops of
 * every instance, while StopListner stops only this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace Common
{
    public class TCPModule
    {
        /// <summary>
        /// Hands sockets from the accept loop to the handler threads under TCPLock. Each handler
        /// thread removes exactly one entry, so every accepted socket is read by one thread.
        /// </summary>
        ArrayList nSockets = new ArrayList();
        private TcpListener tcpListener;
        Object TCPLock = 1;
        public delegate void ReceviverDelegate(byte[] Data, string RemoteAddr);
        ReceviverDelegate Reveiver;
        bool StopRequested = false;

        /// <summary>
        /// Static, so setting it ends the accept loops of all instances.
        /// </summary>
        public static bool Exitpp = false;
        /// <summary>
        /// Static lock, so only one send in the whole process is connected at a time.
        /// </summary>
        static object SendLock = 1;
        /// <summary>
        /// Returns at once while a new thread does the send. It tries up to 10 times and stops
        /// after the first success; failures are only logged.
        /// </summary>
        public static void SendCustomData(byte[] buffer, string DestIPAddress, int Port)
        {
            Thread th = (new Thread(() =>
            {
                Logger.Log(String.Format("Sending {0} bytes", buffer.Length), LogTypes.Info);
                for (int x = 0; x < 10; x++)
                {
                    try
                    {
                        lock (SendLock)
                        {
                            using (TcpClient client = new TcpClient(DestIPAddress, Port))
                            {
                                NetworkStream nStream = client.GetStream();
                                nStream.Write(buffer, 0, buffer.GetLength(0));
                                nStream.Close();
                            }
                        }
                        Logger.Log(String.Format("Sending {0} bytes completed", buffer.Length), LogTypes.Info);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(String.Format("Error sending {0} bytes - MEssage: {1}", buffer.Length, ex.Message), LogTypes.Error);
                        continue;
                    }
                    // Reached only after a successful write; on an error, continue skips it and
                    // the next attempt starts.
                    break;
                }
                return;

            }));
            th.Start();
        }
        /// <summary>
        /// Stop makes the blocking AcceptSocket throw. The empty catch in the loop absorbs that,
        /// and the flag then ends the loop.
        /// </summary>
        public void StopListner()
        {
            StopRequested = true;
            tcpListener.Stop();
        }

        /// <summary>
        /// The callback is kept per instance and called from handler threads, so it can run on
        /// several threads at once.
        /// </summary>
        public void StartReceive(ReceviverDelegate Reveiver, int port)
        {
            this.Reveiver = Reveiver;
            StopRequested = false;
            Thread th = (new Thread(() =>
            {
                listenerThread(port);
                return;
            }));
            th.Start();
        }

        public void listenerThread(int port)
        {

            try
            {
                tcpListener = new TcpListener(IPAddress.Any, port);
                tcpListener.Start();
                // The flags are checked only between accepts, so a stop takes effect once the
                // current AcceptSocket returns.
                while (!Exitpp && !StopRequested)
                {
                    Socket handlerSocket = null;

                    try
                    {
                        handlerSocket = tcpListener.AcceptSocket();
                    }
                    catch
                    {
                    }
                    if (handlerSocket != null && handlerSocket.Connected)
                    {
                        Logger.Log(String.Format("Socket connected. PID: {0}", Thread.CurrentThread.ManagedThreadId), LogTypes.Info);
                        lock (TCPLock)
                        {
                            nSockets.Add(handlerSocket);
                        }
                        Thread thHandler = new Thread(handlerThread);
                        thHandler.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // The port is released before any restart. The restart goes through StartReceive,
                // which clears StopRequested and starts a new listener thread.
                tcpListener.Stop();
                Logger.Log(ex.Message + " - listner 1 - " + ex.StackTrace, LogTypes.Error);
                // a port that cannot be opened (e.g. taken) stays closed; other errors restart the listener
                if (!(ex is SocketException))
                    StartReceive(this.Reveiver, port);
            }
        }

        /// <summary>
        /// There is no length prefix, so the message ends only when the peer closes its side and
        /// Read returns 0.
        /// </summary>
        public void handlerThread()
        {
            // Limits the size of each read, not of the message: a 250000-byte message is read in
            // at least three chunks and collected in Data.
            int BufferSize = 102400; //100kb
            byte[] receiveBuffer = new byte[BufferSize];

            List<byte> Data = new List<byte>();
            String RemoteAddr = null;
            Socket handlerSocket = null;
            try
            {
                lock (TCPLock)
                {
                    handlerSocket = (Socket)nSockets[0];
                    nSockets.RemoveAt(0);
                }

                NetworkStream networkStream = new NetworkStream(handlerSocket);
                int bytesRead = 0;
                do
                {
                    bytesRead = networkStream.Read(receiveBuffer, 0, BufferSize);
                    Data.AddRange(receiveBuffer.Take(bytesRead).ToArray());
                    Logger.Log(String.Format("Handler reads {0} bytes", bytesRead), LogTypes.Info);
                } while (bytesRead != 0);

                // Keeps the part of the endpoint string before the first colon, which is the
                // address without the port.
                RemoteAddr = handlerSocket.RemoteEndPoint.ToString().Split(':')[0];
                networkStream.Close();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message + " - listner 2 - " + ex.StackTrace, LogTypes.Error);
            }
            finally
            {
                if (handlerSocket != null)
                    handlerSocket.Close();
            }
            // The callback runs only if some bytes arrived and the address was read. If the read
            // failed, RemoteAddr stays null and any partial data is dropped. The socket is already
            // closed when the callback runs.
            if (Data.Count > 0 && !String.IsNullOrEmpty(RemoteAddr))
            {
                Reveiver.Invoke(Data.ToArray(), RemoteAddr);
            }
        }
    }
}
