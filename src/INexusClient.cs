using System;

namespace Telterex.Nexus
{
    /// <summary>
    /// What a mode and its utilities are given to talk to the game.
    /// </summary>
    public interface INexusClient
    {
        Type ModeType { get; }
        bool WarnUnhandled { get; set; }

        bool HasMessage(string sMessageName);
        void SendMessage(string sMessageName);
        void SendMessage(string sMessageName, params object[] args);
        void AddUtility(Type utilityType);
    }
}
