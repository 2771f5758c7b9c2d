// Replaces the maker's framework library (Telterex.Framework); written from its callers in src/.
namespace Telterex.Framework
{
    /// <summary>
    /// A vector of three floats.
    /// </summary>
    public struct Vec3
    {
        public float X;
        public float Y;
        public float Z;

        public Vec3(float x, float y, float z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }
    }
}
