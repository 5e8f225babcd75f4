// Stand-in for the Unity engine: Physics.Raycast and NavMesh.SamplePosition against the flat
// ground plane EngineHost.GroundHeight sets; only the members the mod calls.
using UnityEngine.AI;

namespace UnityEngine
{
    /// <summary>
    /// Raycast and SamplePosition test only against one flat ground height and ignore their layer,
    /// trigger and area masks, unlike Unity's colliders and NavMesh. A hit's transform stays null.
    /// </summary>
    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (EngineHost.GroundHeight is not float g || ray.direction.y == 0f) return false;
            float t = (g - ray.origin.y) / ray.direction.y;
            if (t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = Vector3.up, distance = t };
            return true;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (EngineHost.GroundHeight is not float g || System.MathF.Abs(sourcePosition.y - g) > maxDistance) return false;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, g, sourcePosition.z) };
            return true;
        }
    }
}
