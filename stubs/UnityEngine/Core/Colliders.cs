// Stand-in for Unity's engine (UnityEngine): the collider shapes the plug-in adds to its helper parts; Physics tests rays against them.
namespace UnityEngine {
    public class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
    public class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }
    public class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }
    public class MeshCollider : Collider {
        public Mesh sharedMesh { get; set; }
    }
}
