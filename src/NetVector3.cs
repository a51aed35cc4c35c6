using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// A Vector3 on the wire: public fields, so System.Text.Json with IncludeFields writes x, y
    /// and z. A struct, so an absent value is the zero vector.
    /// </summary>
    public struct NetVector3
    {
        public float x;
        public float y;
        public float z;

        public static NetVector3 FromUnity(Vector3 v)
        {
            return new NetVector3 { x = v.x, y = v.y, z = v.z };
        }

        public Vector3 ToUnity()
        {
            return new Vector3(x, y, z);
        }
    }
}
