/*
 * Gives the editor one object over three parts: a Connection to the game's end point, a
 * ClientManager that holds the mode clients, and a Game for the game process. The constructor
 * creates all three and starts the connection. The events, client calls and process settings then
 * pass straight through to them. Callers set Executable, WorkingDirectory and Arguments, call
 * Launch, and add clients from a ConnectionEstablished handler.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Telterex.Nexus
{
    /// <summary>
    /// The library's start: joins the connection to the game, the clients of the tool modes and
    /// the game process. Clients can be added once ConnectionEstablished has been raised.
    /// </summary>
    public class NexusFramework
    {
        #region Properties / Vars

        /// <summary>
        /// The type of INexusClientHandle.ModeCreated, whose args tell whether the game created the
        /// mode.
        /// </summary>
        public delegate void ModeCreatedHandler(object sender, NexusFrameworkEventArgs args);

        internal Connection Connection { get; private set; }

        private ClientManager m_ClientManager;
        private Game m_Game;

        /// <summary>
        /// Handlers are stored on the Connection, not here, so the Connection must exist before
        /// anyone subscribes.
        /// </summary>
        public event EventHandler ConnectionEstablished
        {
            add
            {
                this.Connection.ConnectionEstablished += value;
            }
            remove
            {
                this.Connection.ConnectionEstablished -= value;
            }
        }

        public event EventHandler GameCrashed
        {
            add
            {
                this.m_Game.GameCrashed += value;
            }
            remove
            {
                this.m_Game.GameCrashed -= value;
            }
        }
        #endregion

        #region Initialization

        /// <summary>
        /// The invoke target's handle must exist: every event is raised on its thread.
        /// </summary>
        public NexusFramework(Control invokeTarget, IPEndPoint gameEndPoint)
        {
            // Created before the rest because the ConnectionEstablished accessors dereference it.
            this.Connection = new Connection(invokeTarget, gameEndPoint);
            this.m_ClientManager = new ClientManager(this);
            this.m_Game = new Game();
            this.m_Game.InvokeTarget = invokeTarget;
            this.Connection.Start();
        }
        #endregion

        #region Clients

        /// <summary>
        /// The given instance becomes the handle's Mode.
        /// </summary>
        public INexusClientHandle AddClient(INexusMode mode)
        {
            return this.m_ClientManager.AddClient(mode);
        }

        /// <summary>
        /// The manager creates the mode from the type.
        /// </summary>
        public INexusClientHandle AddClient(Type modeType)
        {
            return this.m_ClientManager.AddClient(modeType);
        }

        /// <summary>
        /// The removed client's mode is shut down and gets no further messages.
        /// </summary>
        public void RemoveClient(INexusClientHandle client)
        {
            this.m_ClientManager.RemoveClient(client);
        }

        public bool ContainsClient(Type modeType)
        {
            return this.m_ClientManager.ContainsClient(modeType);
        }

        public INexusClientHandle[] FindClients(Type modeType)
        {
            return this.m_ClientManager.FindClients(modeType);
        }

        /// <summary>
        /// Returns the client that holds the game exclusively; in the tests that object is also its
        /// INexusClientHandle.
        /// </summary>
        public INexusClient GetGameExclusiveClient()
        {
            return this.m_ClientManager.GetGameExclusiveClient();
        }

        public bool GameInUse
        {
            get
            {
                return this.m_ClientManager.GameInUse;
            }
        }

        public bool GameInExclusiveUse
        {
            get
            {
                return this.m_ClientManager.GameInExclusiveUse;
            }
        }

        /// <summary>
        /// Shuts down every client's mode and leaves the game unused, so GameInUse and
        /// GameInExclusiveUse then read false.
        /// </summary>
        public void Reset()
        {
            this.m_ClientManager.Reset();
        }

        #endregion

        #region Game

        public string Executable
        {
            get
            {
                return this.m_Game.Executable;
            }
            set
            {
                this.m_Game.Executable = value;
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return this.m_Game.WorkingDirectory;
            }
            set
            {
                this.m_Game.WorkingDirectory = value;
            }
        }

        public string Arguments
        {
            get
            {
                return this.m_Game.Arguments;
            }
            set
            {
                this.m_Game.Arguments = value;
            }
        }

        public string BackgroundProcessName
        {
            get
            {
                return this.m_Game.BackgroundProcessName;
            }
            set
            {
                this.m_Game.BackgroundProcessName = value;
            }
        }

        public bool WatchForCrashes
        {
            get
            {
                return this.m_Game.WatchForCrashes;
            }
            set
            {
                this.m_Game.WatchForCrashes = value;
            }
        }

        public bool Running
        {
            get
            {
                return this.m_Game.Running;
            }
        }

        public bool Launch()
        {
            return this.m_Game.Launch();
        }

        /// <summary>
        /// Only the game side is stopped; this call does not touch the ClientManager.
        /// </summary>
        public void Shutdown()
        {
            this.m_Game.Shutdown();
        }

        #endregion
    }
}
