// Stand-in for Unity's rendering, physics and camera components: Renderer/MeshRenderer/SkinnedMeshRenderer,
// MeshFilter, Mesh, Material, Shader, Texture/Texture2D, Sprite, Rigidbody (moved by velocity each frame),
// colliders, and Camera with a real perspective projection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Components keep their settings as plain properties that other code reads. Renderer.bounds
    /// turns mesh bounds into a world box through the Transform, and Rigidbody.Integrate moves a
    /// body by its velocity. Camera projects points from its own transform and the Screen size, and
    /// nothing is drawn or simulated beyond that.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Builtin = new[]
        {
            "Standard", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Sprites/Default", "UI/Default",
            "Legacy Shaders/Diffuse", "TextMeshPro/Distance Field",
        }.ToDictionary(n => n, n => new Shader { m_Name = n });

        /// <summary>The built-in shaders exist; any other name is not found.</summary>
        public static Shader Find(string name) => name != null && Builtin.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        internal static readonly Material Default = new(Shader.Find("Standard")) { m_Name = "Default-Material" };

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            m_Name = source.m_Name;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object { }

    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                n[tris[i]] += face;
                n[tris[i + 1]] += face;
                n[tris[i + 2]] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (!Primitives.TryGetValue(type, out Mesh m))
            {
                Vector3 size = type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                    PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                    PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                    _ => Vector3.one,
                };
                // Primitive meshes here carry only a name and bounds, with no vertices or
                // triangles, unlike Unity's built-in meshes; one instance per type is shared.
                Primitives[type] = m = new Mesh { m_Name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            }
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Returns the shared mesh itself, unlike Unity, whose mesh getter first gives the filter
        /// its own copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material _material;
        [NonSerialized] private bool _ownMaterial;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _ownMaterial = false;
            }
        }

        /// <summary>This renderer's own copy of its material, made on first use as in Unity.</summary>
        public Material material
        {
            get
            {
                if (!_ownMaterial && _material != null)
                {
                    _material = new Material(_material);
                    _ownMaterial = true;
                }
                return _material;
            }
            set => sharedMaterial = value;
        }

        protected virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>World-space box around the mesh bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
    }

    /// <summary>Moved by the engine each frame by its velocity unless kinematic; no collisions.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }



        /// <summary>
        /// Only velocity moves the body: gravity, mass and drag play no part here, whereas Unity
        /// would also accelerate a non-kinematic body that has useGravity set.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (!isKinematic && velocity != Vector3.zero) transform.position += velocity * dt;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }

    public class SphereCollider : Collider { }

    public class CapsuleCollider : Collider { }

    public class MeshCollider : Collider { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main =>
            Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Pixels from the bottom left, z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float halfH = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
            return halfH == 0f
                ? new Vector3(Screen.width / 2f, Screen.height / 2f, p.z)
                : new Vector3((0.5f + p.x / (halfH * aspect) * 0.5f) * Screen.width, (0.5f + p.y / halfH * 0.5f) * Screen.height, p.z);
        }
    }
}
