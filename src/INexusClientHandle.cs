namespace Telterex.Nexus
{
    /// <summary>
    /// What the editor holds of a client it added.
    /// </summary>
    public interface INexusClientHandle
    {
        NexusFramework Framework { get; }
        bool Valid { get; }
        INexusMode Mode { get; }

        event NexusFramework.ModeCreatedHandler ModeCreated;
    }
}
