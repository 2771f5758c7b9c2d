// A stand-in for the game, to run and test Telterex.Nexus against; it is not the game. It offers
// the modes of Definitions.txt beside it and sends every message it gets back to its client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Telterex.Nexus.GameStandIn
{
    /// <summary>
    /// Started as the library starts a game: -Nexus -port N. Listens on the loopback address,
    /// creates the clients that the editor asks for and echoes their messages.
    /// </summary>
    internal static class Program
    {
        #region Properties / Vars

        /// <summary>
        /// Keyed by mode type name: each message as its name, then its parameters' type names.
        /// </summary>
        private static Dictionary<string, List<string[]>> s_Modes = new Dictionary<string, List<string[]>>();
        private static Dictionary<ushort, List<string[]>> s_Clients = new Dictionary<ushort, List<string[]>>();

        #endregion

        private static void Main(string[] args)
        {
            string sMode = null;
            foreach (string sLine in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Definitions.txt")))
            {
                string[] aWords = sLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (aWords.Length == 0 || aWords[0].StartsWith("#"))
                {
                    continue;
                }
                if (char.IsWhiteSpace(sLine[0]))
                {
                    s_Modes[sMode].Add(aWords);
                }
                else
                {
                    sMode = aWords[0];
                    s_Modes[sMode] = new List<string[]>();
                }
            }

            TcpListener oListener = new TcpListener(IPAddress.Loopback, int.Parse(args[Array.IndexOf(args, "-port") + 1]));
            oListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            oListener.Start();
            while (true)
            {
                using (TcpClient oClient = oListener.AcceptTcpClient())
                {
                    Serve(oClient.GetStream());
                }
            }
        }

        /// <summary>
        /// Answers the frames of one connection, a ushort length and then the payload, until it closes
        /// or a frame holds more than its message.
        /// </summary>
        private static void Serve(NetworkStream oStream)
        {
            BinaryReader oReader = new BinaryReader(oStream);
            BinaryWriter oWriter = new BinaryWriter(oStream);
            s_Clients.Clear();
            try
            {
                while (true)
                {
                    MemoryStream oReply = new MemoryStream();
                    MessageReader oFrame = new MessageReader(oReader.ReadBytes(oReader.ReadUInt16()));
                    if (Answer(oFrame, new MessageWriter(oReply)))
                    {
                        if (oFrame.BaseStream.Position != oFrame.BaseStream.Length)
                        {
                            throw new InvalidDataException("The frame is longer than its message.");
                        }
                        oWriter.Write((ushort)oReply.Length);
                        oWriter.Write(oReply.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Connection closed: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the reply to one frame; false when there is none.
        /// </summary>
        private static bool Answer(MessageReader oFrame, MessageWriter oReply)
        {
            ushort uiClientID = oFrame.ReadUInt16();
            List<string[]> oMessages;
            if (uiClientID == 65534)
            {
                s_Clients.Remove(oFrame.ReadUInt16());
                return false;
            }
            if (uiClientID == 65535)
            {
                uiClientID = oFrame.ReadUInt16();
                string sMode = oFrame.ReadString();
                oReply.Write(uiClientID);
                if (!s_Modes.TryGetValue(sMode, out oMessages))
                {
                    oReply.Write((ushort)65535);
                    oReply.Write("The game has no mode " + sMode);
                    return true;
                }
                s_Clients[uiClientID] = oMessages;
                oReply.Write((ushort)oMessages.Count);
                foreach (string[] aMessage in oMessages)
                {
                    oReply.Write(aMessage[0]);
                    oReply.Write((ushort)(aMessage.Length - 1));
                    for (int i = 1; i < aMessage.Length; ++i)
                    {
                        oReply.Write(aMessage[i]);
                    }
                }
                return true;
            }
            if (!s_Clients.TryGetValue(uiClientID, out oMessages))
            {
                return false;
            }

            string[] aDefinition = oMessages[oFrame.ReadUInt16()];
            oReply.Write(uiClientID);
            foreach (string sName in aDefinition[0].Split('.'))
            {
                oReply.Write(sName);
            }
            for (int i = 1; i < aDefinition.Length; ++i)
            {
                Type t = OutgoingMessageDescriptor.ParameterType(aDefinition[i]);
                oReply.Write(oFrame.Read(t), t);
            }
            return true;
        }
    }
}
