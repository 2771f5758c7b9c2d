namespace Telterex.Nexus
{
    /// <summary>
    /// A tool mode linked to the game. Init runs once the game has created the mode.
    /// </summary>
    public interface INexusMode
    {
        void Init(INexusClient client);
        void Shutdown();
    }
}
