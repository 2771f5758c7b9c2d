using System;

namespace Telterex.Nexus
{
    public enum NexusLaunch
    {
        GameExclusive
    }

    /// <summary>
    /// States what a mode class needs of the game.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NexusRequirementAttribute : Attribute
    {
        public NexusLaunch Launch { get; set; }

        public NexusRequirementAttribute(NexusLaunch eLaunch)
        {
            this.Launch = eLaunch;
        }
    }
}
