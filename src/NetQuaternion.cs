using UnityEngine;

namespace MiSideMultiplayer
{
    /// <summary>
    /// A Quaternion on the wire: public fields, so System.Text.Json with IncludeFields writes x,
    /// y, z and w.
    /// </summary>
    public struct NetQuaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static NetQuaternion FromUnity(Quaternion q)
        {
            return new NetQuaternion { x = q.x, y = q.y, z = q.z, w = q.w };
        }

        public Quaternion ToUnity()
        {
            return new Quaternion(x, y, z, w);
        }
    }
}
