// Replaces the maker's framework library (Telterex.Framework); written from its callers in src/.
using System;

namespace Telterex.Framework
{
    /// <summary>
    /// Type checks and attribute lookups by reflection.
    /// </summary>
    public static class ReflectionHelper
    {
        public static bool IsType<T>(Type t)
        {
            return typeof(T).IsAssignableFrom(t);
        }

        public static T GetAttribute<T>(Type t) where T : Attribute
        {
            object[] aAttributes = t.GetCustomAttributes(typeof(T), true);
            return aAttributes.Length > 0 ? (T)aAttributes[0] : null;
        }
    }
}
