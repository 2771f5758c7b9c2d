using System;

namespace Telterex.Nexus
{
    /// <summary>
    /// Whether the game created a client's mode, and that client.
    /// </summary>
    public class NexusFrameworkEventArgs : EventArgs
    {
        public bool Success { get; private set; }
        public INexusClientHandle Client { get; private set; }

        public NexusFrameworkEventArgs(bool bSuccess, INexusClientHandle client)
        {
            this.Success = bSuccess;
            this.Client = client;
        }
    }
}
