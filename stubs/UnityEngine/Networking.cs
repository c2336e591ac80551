// Stand-in for UnityEngine.Networking: this machine is the host, and the writer and reader really write and read bytes.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// A settable field that starts true, while UNET's read-only property is true only while a
        /// server runs.
        /// </summary>
        public static bool active = true;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(byte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        // A scene object goes over the wire as its id.
        public void Write(GameObject go) => w.Write(go ? (uint)go.instanceId : 0u);
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Finds the id among scene objects, inactive included; UNET looks up spawned objects by
        /// network id.
        /// </summary>
        public GameObject ReadGameObject()
        {
            uint id = r.ReadUInt32();
            if (id == 0) return null;
            return Engine.SceneRoots.SelectMany(g => g.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).FirstOrDefault(g => (uint)g.instanceId == id);
        }
    }
}
