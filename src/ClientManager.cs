/*
 * Keeps the live clients keyed by a ushort ID, creates them with sequential IDs, and routes each
 * message from the framework connection to the client whose ID the message starts with. Each
 * client is put in the map before Startup sends its request, so the reply can be routed to it. The
 * queries check each client's mode type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telterex.Framework;
using System.Windows.Forms;

namespace Telterex.Nexus
{
    #region Nexus Internal

    internal class ClientManager
    {
        /// <summary>
        /// Post-incremented for each new client; Reset does not restart the numbering.
        /// </summary>
        private ushort m_uiNextClientID;
        public NexusFramework Framework { get; private set; }
        public bool GameInUse
        {
            get
            {
                return this.m_Clients.Count > 0;
            }
        }
        public bool GameInExclusiveUse
        {
            get
            {
                return this.GetGameExclusiveClient() != null;
            }
        }
        private Dictionary<ushort, Client> m_Clients = new Dictionary<ushort, Client>();

        /// <summary>
        /// From here on, every message on the framework connection passes through
        /// OnMessageRecieved.
        /// </summary>
        public ClientManager(NexusFramework framework)
        {
            this.Framework = framework;
            this.Framework.Connection.MessageRecieved += new Connection.MessageRecievedHandler(OnMessageRecieved);
        }

        /// <summary>
        /// Shuts down each client, which sends each one's shutdown notice, and then empties the
        /// map; does nothing when there are no clients.
        /// </summary>
        public void Reset()
        {
            if (this.m_Clients.Count > 0)
            {
                foreach (Client oClient in this.m_Clients.Values)
                {
                    oClient.Shutdown();
                }
                this.m_Clients.Clear();
                GC.Collect();
            }
        }

        /// <summary>
        /// No type check is needed because the instance is already an INexusMode. The client goes
        /// into m_Clients before Startup because the create reply is routed by ID through this map.
        /// </summary>
        public INexusClientHandle AddClient(INexusMode mode)
        {
            Client oClient = null;

            ushort uiClientID = m_uiNextClientID++;
            oClient = new Client(uiClientID, mode, this.Framework);

            this.m_Clients.Add(uiClientID, oClient);

            oClient.Startup();

            return oClient;
        }

        /// <summary>
        /// Returns null, after a message box, when the type does not implement INexusMode.
        /// </summary>
        public INexusClientHandle AddClient(Type modeType)
        {
            Client oClient = null;

            if (ReflectionHelper.IsType<INexusMode>(modeType))
            {
                ushort uiClientID = this.m_uiNextClientID++;
                oClient = new Client(uiClientID, modeType, this.Framework);

                this.m_Clients.Add(uiClientID, oClient);

                oClient.Startup();
            }
            else
            {
                MessageBox.Show("Unable to create Nexus mode from type: " + modeType.Name);
            }

            return oClient;
        }

        /// <summary>
        /// Ignores null and throws for a client from another framework. Only a Valid client is shut
        /// down and removed; GC.Collect runs whenever these checks pass.
        /// </summary>
        public void RemoveClient(INexusClientHandle client)
        {
            if (client == null)
                return;

            if (client.Framework != this.Framework)
                throw new Exception("Client does not belong to this NexusFramework");

            if (client.Valid)
            {
                Client oClient = (Client)client;
                oClient.Shutdown();

                m_Clients.Remove(oClient.ID);
            }
            GC.Collect();
        }

        public bool ContainsClient(Type modeType)
        {
            foreach (INexusClient c in this.m_Clients.Values)
            {
                if (c.ModeType == modeType)
                {
                    return true;
                }
            }
            return false;
        }

        public INexusClientHandle[] FindClients(Type modeType)
        {
            List<INexusClientHandle> oClients = new List<INexusClientHandle>();
            foreach (INexusClient c in this.m_Clients.Values)
            {
                if (c.ModeType == modeType)
                {
                    oClients.Add((INexusClientHandle)c);
                }
            }
            return oClients.ToArray();
        }

        /// <summary>
        /// Returns the first client, in dictionary enumeration order, whose mode type carries
        /// NexusRequirementAttribute with Launch set to GameExclusive; GameInExclusiveUse is built
        /// on this.
        /// </summary>
        public INexusClient GetGameExclusiveClient()
        {
            foreach (INexusClient c in this.m_Clients.Values)
            {
                NexusRequirementAttribute oAttr =
                    ReflectionHelper.GetAttribute<NexusRequirementAttribute>(c.ModeType);
                if (oAttr != null && oAttr.Launch == NexusLaunch.GameExclusive)
                {
                    return c;
                }
            }
            return null;
        }

        #region Event Handling

        /// <summary>
        /// Reads the target client's ID and hands the reader on, positioned just after it. Messages
        /// for IDs not in the map are dropped.
        /// </summary>
        private void OnMessageRecieved(object sender, Connection.MessageRecievedArgs args)
        {
            MessageReader oMessage = new MessageReader(args.MessageData);

            ushort uiClientID = oMessage.ReadUInt16();

            Client oClient;
            if (this.m_Clients.TryGetValue(uiClientID, out oClient))
            {
                oClient.RecieveMessage(oMessage);
            }
        }
        #endregion
    }
    #endregion
}
