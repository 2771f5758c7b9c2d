using System;

namespace Telterex.Nexus
{
    /// <summary>
    /// Marks a method as the handler of a game message. Without a name the method's name is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class NexusMessageAttribute : Attribute
    {
        public string MessageName { get; set; }

        public NexusMessageAttribute()
        {
        }

        public NexusMessageAttribute(string sMessageName)
        {
            this.MessageName = sMessageName;
        }
    }
}
