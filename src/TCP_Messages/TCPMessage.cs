using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TCP_Messages
{
    /// <summary>
    /// Base of every message exchanged with the client applications. A message travels as the
    /// BinaryFormatter bytes of the object itself (the TCP server adds the length prefix).
    /// </summary>
    [Serializable]
    public abstract class TCPMessage : IDisposable
    {
        /// <summary>
        /// Turns the message into the bytes that are sent to the peer.
        /// </summary>
        public byte[] GetByteListFromObject()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, this);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds a message (of any type) from the bytes made by GetByteListFromObject.
        /// </summary>
        public static object FromBytes(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// Messages hold no unmanaged resources; those carrying tables release them.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
