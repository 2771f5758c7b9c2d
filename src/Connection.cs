/*
 * Frames messages over the socket connection from SocketConnection: each outgoing byte array gets
 * a two-byte length prefix, and incoming bytes are put back together into whole messages that are
 * raised through MessageRecieved. Receiving runs as a loop: OnConnected resets the parser and
 * starts ListenForMessages, each completed receive is parsed by OnRecievedData, and then a new
 * receive is issued, until zero bytes or a socket error report the connection lost. A partly read
 * message and a carried length byte survive from one receive to the next.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

using Telterex.Framework;

namespace Telterex.Nexus
{
    #region Nexus Internal

    internal class Connection : SocketConnection
    {
        public class MessageRecievedArgs : EventArgs
        {
            public byte[] MessageData;
        }

        public delegate void MessageRecievedHandler(object sender, MessageRecievedArgs args);
        public event MessageRecievedHandler MessageRecieved;

        private delegate void ListenForMessagesDelegate();

        /// <summary>
        /// Receive buffer. At most one byte, half of a length prefix, is carried from one receive
        /// to the next, and it sits at index 0.
        /// </summary>
        private byte[] m_ReadBuffer = new byte[65536];
        private int m_iReadBufferOffset = 0;

        private ListenForMessagesDelegate m_ListenForMessagesDelegate;

        public Connection(System.Windows.Forms.Control ctrlInvokeTarget, System.Net.IPEndPoint connectionTarget)
            : base(ctrlInvokeTarget, connectionTarget)
        {
            m_ListenForMessagesDelegate = new ListenForMessagesDelegate(this.ListenForMessages);
            this.ConnectionEstablished += new EventHandler(this.OnConnected);
        }

        /// <summary>
        /// Writes the length as a little-endian ushort (BinaryWriter's byte order) in front of the
        /// data, so 3 bytes go out as 03 00 followed by those three bytes.
        /// </summary>
        public void SendMessage(byte[] data)
        {
            byte[] fullMessage = new byte[data.Length + 2];

            MemoryStream oMemStream = new MemoryStream(fullMessage);
            BinaryWriter oWriter = new BinaryWriter(oMemStream);

            ushort usLength = (ushort)data.Length;

            oWriter.Write(usLength);
            oWriter.Write(data);

            // Each send gets a new SocketAsyncEventArgs.
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.SetBuffer(fullMessage, 0, fullMessage.Length);

            this.SendAsync(args);
        }

        #region Recieving

        /// <summary>
        /// Clears any half-read message left over from an earlier connection before the first
        /// receive.
        /// </summary>
        private void OnConnected(object sender, EventArgs args)
        {
            m_iReadBufferOffset = 0;
            m_Message = null;
            m_iMessageIndex = 0;
            this.ListenForMessages();
        }

        /// <summary>
        /// Created once and reused for every receive, so the Completed handler is attached only
        /// once.
        /// </summary>
        private SocketAsyncEventArgs m_RecieveArgs;

        private void ListenForMessages()
        {
            if(m_RecieveArgs == null)
            {
                m_RecieveArgs = new SocketAsyncEventArgs();
                m_RecieveArgs.Completed += new EventHandler<SocketAsyncEventArgs>(RecieveAsyncCompleted);
            }
            // Fills the buffer after any carried byte, so the bytes to parse stay contiguous from
            // index 0.
            m_RecieveArgs.SetBuffer(m_ReadBuffer, m_iReadBufferOffset, m_ReadBuffer.Length - m_iReadBufferOffset);
            this.RecieveAsync(m_RecieveArgs);
        }

        void RecieveAsyncCompleted(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                if (e.BytesTransferred == 0)
                {
                    // Zero bytes read on success means the peer closed the connection.
                    this.SafeInvoke(this.OnConnectionLostDelegate);
                }
                else
                {
                    this.OnRecievedData(e.Buffer, e.BytesTransferred);
                    this.SafeInvoke(m_ListenForMessagesDelegate);
                }
            }
            else
            {
                // A socket error, such as a reset, loses the connection too.
                this.SafeInvoke(this.OnConnectionLostDelegate);
            }
        }

        private byte[] m_Message;
        private int m_iMessageIndex;

        /// <summary>
        /// Parses indices 0 to offset plus transferred of the buffer. With no message pending, two
        /// bytes give the next length, and a message may span several receives through m_Message
        /// and m_iMessageIndex. For example, the 10 bytes 05 00 h e l l o 03 00 a dispatch "hello"
        /// and leave a 3-byte message with 1 byte filled. If only one byte is left where a length
        /// should start, it moves to index 0 and the offset becomes 1.
        /// </summary>
        private void OnRecievedData(byte[] data, int iTransfered)
        {
            int iMessageLength = m_iReadBufferOffset + iTransfered;
            m_iReadBufferOffset = 0;

            int iCurIndex = 0;
            while (iCurIndex < iMessageLength)
            {
                #region ReadNextMessage

                if (m_Message == null)
                {
                    if(iMessageLength - iCurIndex >= 2)
                    {
                        ushort usMessageLength = BitConverter.ToUInt16(m_ReadBuffer, iCurIndex);
                        iCurIndex += 2;
                        // A length of zero gives an empty message, which the check below
                        // dispatches at once.
                        m_Message = new byte[usMessageLength];
                        m_iMessageIndex = 0;
                    }
                    else
                    {
                        m_ReadBuffer[0] = m_ReadBuffer[iCurIndex];
                        m_iReadBufferOffset = 1;
                        return;
                    }
                }

                while (m_iMessageIndex < m_Message.Length && iCurIndex < iMessageLength)
                {
                    m_Message[m_iMessageIndex++] = data[iCurIndex++];
                }

                if (m_iMessageIndex == m_Message.Length)
                {
                    // Copied to a local so the null check and the call use the same delegate.
                    MessageRecievedHandler Handler = this.MessageRecieved;
                    if (Handler != null)
                    {
                        MessageRecievedArgs args = new MessageRecievedArgs();
                        args.MessageData = m_Message;
                        this.SafeInvoke(Handler, this, args);
                    }

                    // Clearing it makes the next pass of the loop read a new length.
                    m_Message = null;
                }

                #endregion
            }
        }

        #endregion
    }

    #endregion
}
