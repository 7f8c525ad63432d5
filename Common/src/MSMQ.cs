/*
 * Defines the message types that nodes exchange, plus a helper that sends one binary-serialized
 * object to a named MSMQ queue and reads back all messages waiting in one. Any object can be sent,
 * but the receiver casts each body to MessageValue, so only MessageValue and its subclasses such
 * as MessageLog can be read back. Each call opens its own queue and closes it in a finally block.
 * Errors during send or receive are logged or written to the console instead of being passed to
 * the caller.
 */
using System;
using System.Messaging;
using System.Runtime.Serialization.Formatters.Binary;


namespace Common
{
    public enum MessageType : int
    {
        AddQueue,
        Run,
        Clear,
        GetConfig,
        Shutdown,
        Restart,
        Config,
        Log,
        Status
    }

    /// <summary>
    /// Marked Serializable because message bodies go through binary serialization on both send and
    /// receive.
    /// </summary>
    [Serializable]
    public class MessageValue
    {
        public DateTime Timestamp;
        public string NodeName;
        public MessageType type;
    }


    [Serializable]
    public class MessageLog : MessageValue
    {
        public string Message;
        public LogTypes LogType;
    }

    public enum NodeType : int
    {
        Desktop,
        Service,
        Server
    }

    public class MSMQ
    {
        /// <summary>
        /// The object is wrapped with a BinaryMessageFormatter. A failed send is only logged, so
        /// the caller cannot tell whether the message arrived.
        /// </summary>
        public void SendMessageToQueue1(string queueName, object value)
        {
            MessageQueue messageQueue = null;
            messageQueue = new MessageQueue(queueName);

            // Send a message to the queue.
            System.Messaging.Message myReturnMessage = new System.Messaging.Message(value, new BinaryMessageFormatter());

            try
            {
                // Send the return message.
                messageQueue.Send(myReturnMessage);
            }
            catch (MessageQueueException e)
            {
                Logger.Log(DateTime.Now.ToString() + " - ee: " + e.Message, LogTypes.Error);
            }
            catch (Exception exc)
            {
                Logger.Log(DateTime.Now.ToString() + " - ee: " + exc.Message, LogTypes.Error);
            }
            finally
            {
                messageQueue.Close();
            }
        }

        /// <summary>
        /// Returns null if the read fails before the array is built. If a failure happens partway
        /// through the loop, the array keeps null entries for the messages not yet received.
        /// </summary>
        public MessageValue[] ReceiveMessageFromQueue1(string queueName)
        {
            MessageQueue messageQueue = new MessageQueue(queueName);
            MessageValue[] msgs = null;
            try
            {
                messageQueue.Formatter = new BinaryMessageFormatter();
                System.Messaging.Message[] myMessages = messageQueue.GetAllMessages();

                msgs = new MessageValue[myMessages.Length];

                // Only the messages read above are taken from the queue, one by one; a message that arrives meanwhile stays for the next call
                for (int i = 0; i < myMessages.Length; i++)
                {
                    // ReceiveById removes each message from the queue. Its body is decoded by a
                    // BinaryFormatter that uses MessageBinder as its binder, not by the queue's
                    // Formatter, and a body that is not a MessageValue makes the cast throw.
                    msgs[i] = (MessageValue)new BinaryFormatter() { Binder = new MessageBinder() }.Deserialize(messageQueue.ReceiveById(myMessages[i].Id).BodyStream);
                }

            }
            catch (MessageQueueException e)
            {
                Console.Write(e.ToString());

            }
            catch (Exception e)
            {
                Console.Write(e.ToString());

            }
            finally
            {
                messageQueue.Close();
            }

            return msgs;
        }

    }
}
