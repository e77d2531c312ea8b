// Stand-in for Unity, which can't be had here: only the members that the mod calls. Not Unity's code.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public sealed class GameObject
    {
        public string name;
        public string tag = "Untagged";
        internal bool active = true;
        internal readonly Transform transform;

        internal GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
        }

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    }

    public sealed class Transform
    {
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 localPosition;
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public GameObject gameObject { get; }

        public Vector3 lossyScale
        {
            get
            {
                var p = parent == null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        /// <summary>
        /// This only relinks parent and children and leaves localPosition as it was, while Unity's
        /// one-argument SetParent keeps the world position and so changes localPosition.
        /// </summary>
        internal void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        // This transform and every one below it
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.SelectMany(c => c.Tree()));
    }

    public class MonoBehaviour
    {
        /// <summary>
        /// Each behaviour makes its own GameObject here, while Unity attaches a MonoBehaviour only
        /// through AddComponent on an existing object.
        /// </summary>
        internal MonoBehaviour(string name)
        {
            gameObject = new GameObject(name);
        }

        public GameObject gameObject { get; }

        public Transform transform => gameObject.transform;

        /// <summary>
        /// This walks Transforms only, so only T of Transform or a base type finds anything, while
        /// Unity returns every attached component of type T.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    // The game's loop moves these each frame; the host program and the tests decide them.
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }
}
