namespace Telterex.Nexus
{
    /// <summary>
    /// A helper added to a mode's client. Its [NexusMessage] handlers are addressed by its type name.
    /// </summary>
    public interface INexusUtility
    {
        void Init(INexusClient client);
        void Shutdown();
    }
}
