/*
 * Turns a message type code and an optional message into a byte array, and back again. The short
 * code is written first and the message object after it, as two consecutive BinaryFormatter graphs
 * on one stream. Deserialize reads the code back first and reads a message body only when that
 * code is positive.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using NetBase;

namespace NetBase {
    /// <summary>
    /// Class to serialize messages to byte[] and deserialize to message type.
    /// </summary>
    public class MessageComposer {

        /// <summary>
        /// Serialize message.
        /// </summary>
        /// <param name="msgType">Message type index from MessageType enumeration.</param>
        /// <param name="msg">Message object to be serialized in packet.</param>
        /// <returns>Byte[] containing all request type and message data from serialized message.</returns>
        public static byte[] Serialize(short msgType, MessageBase msg) {
            // The type code is written before the message so the reader gets it first. Swapping
            // these two calls would break Deserialize, which casts the first object to short.
            BinaryFormatter bin = CrossAssemblyBinaryFormatter.Get();
            using (MemoryStream ms = new MemoryStream()) {
                bin.Serialize(ms, msgType);
                bin.Serialize(ms, msg);
                // ToArray copies the stream's contents, so the returned array stays valid after
                // the stream is disposed.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serialize message.
        /// </summary>
        /// <returns>Byte[] containing all request type and message data from serialized message.</returns>
        public static byte[] Serialize(short msgType) {
            // Writes only the type code. Deserialize still reads a body whenever the code is above
            // zero, so this form pairs with codes of zero or below.
            using (var ms = new MemoryStream()) {
                BinaryFormatter bin = CrossAssemblyBinaryFormatter.Get();
                bin.Serialize(ms, msgType);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserialize message.
        /// </summary>
        /// <param name="buffer">Byte[] containing all request type and message data from serialized message.</param>
        /// <param name="msgType">Message type index (which can also be cast as MessageType enumeration).</param>
        /// <param name="msg">Deserialized packet object, or null if message contained type byte only.</param>
        public static void Deserialize(byte[] buffer, out short msgType, out MessageBase msg) {
            using (var ms = new MemoryStream(buffer)) {
                BinaryFormatter bin = CrossAssemblyBinaryFormatter.Get();
                // The first graph must be a boxed short; a buffer that starts with any other type
                // fails this cast.
                msgType = (short)bin.Deserialize(ms);
                // A code of zero or less yields a null message without reading further. For
                // example, a buffer from Serialize(0) gives msgType 0 and msg null.
                msg = (msgType > 0) ? (MessageBase)bin.Deserialize(ms) : null;
            }
        }
    }

}
