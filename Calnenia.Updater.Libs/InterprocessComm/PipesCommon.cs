/*
 * Holds shared pipe settings and the length-prefix framing: Frame puts a 4-byte length in front of
 * the payload, and TakeMessage removes whole messages from the front of the receive buffer. Also
 * defines the event arguments PipeServer raises for each message.
 */
namespace Calnenia.Updater.Libs.InterprocessComm {
    using System;
    using System.IO;

    public class PipesCommon {
        public const String PIPE_NAME = @"UpdaterPipe";
        /// <summary>
        /// Upper limit on how long WaitForResponse polls for an answer.
        /// </summary>
        public const Int32 TOTAL_PROCESS_WAIT = 10000; //Millisseconds to wait before abort.

        /// <summary>
        /// Pipes run in byte mode (Mono has no message mode), so every message is sent with its
        /// length in front.
        /// </summary>
        public static Byte[] Frame(Byte[] message) {
            Byte[] framed = new Byte[message.Length + 4];
            // BitConverter writes the length in this machine's byte order, and TakeMessage reads
            // it back the same way, so both ends must share that order.
            BitConverter.GetBytes(message.Length).CopyTo(framed, 0);
            message.CopyTo(framed, 4);
            return framed;
        }

        /// <summary>
        /// Takes the first whole message out of the received bytes and keeps the rest; null while
        /// no message is complete.
        /// </summary>
        public static Byte[] TakeMessage(MemoryStream received) {
            Byte[] data = received.ToArray();
            // Example: a header of 10 followed by only 6 bytes is 10 bytes in all, fewer than 14,
            // so null is returned and the stream is left as it is.
            if (data.Length < 4 || data.Length < BitConverter.ToInt32(data, 0) + 4) {
                return null;
            }
            Byte[] message = new Byte[BitConverter.ToInt32(data, 0)];
            Array.Copy(data, 4, message, 0, message.Length);
            // The stream is reset and only the leftover bytes are written back; 16 bytes holding a
            // 10-byte message leave 2 bytes, the start of the next message.
            received.SetLength(0);
            received.Write(data, message.Length + 4, data.Length - message.Length - 4);
            return message;
        }
    }
    /// <summary>
    /// Result holds the deserialized message, and CallID is copied from it by PipeServer.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs {

        public MessageReceivedEventArgs(String callID) {
            this.CallID = callID;
        }
        public IPCObj Result { get; set; }
        public String Message { get; private set; }
        public String CallID { get; set; }
    }
}
