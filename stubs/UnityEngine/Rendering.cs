// Stand-in for the Unity engine: renderers, meshes, camera and other plain component data; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        // the world bounds of the mesh beside it, or an empty box at the object's position
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.mesh;
                if (mesh == null || mesh.vertices.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                var corners = mesh.vertices.Select(v => transform.position + transform.rotation * v).ToArray();
                return Bounds.FromMinMax(corners.Aggregate(Vector3.Min), corners.Aggregate(Vector3.Max));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        [field: SerializeField]
        public Sprite sprite { get; set; }

        [field: SerializeField]
        public Color color { get; set; } = Color.white;

        [field: SerializeField]
        public bool flipX { get; set; }

        [field: SerializeField]
        public Vector2 size { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField]
        public Mesh mesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = (Vector3[])value.Clone();
        }

        public int[] triangles { get; set; } = new int[0];

        public Color[] colors { get; set; } = new Color[0];

        public Bounds bounds => vertexArray.Length == 0
            ? new Bounds()
            : Bounds.FromMinMax(vertexArray.Aggregate(Vector3.Min), vertexArray.Aggregate(Vector3.Max));

        public void Clear()
        {
            vertexArray = new Vector3[0];
            triangles = new int[0];
            colors = new Color[0];
        }

        /// <summary>
        /// Does nothing here; Unity computes the normals from the triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        internal TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public sealed class Camera : Behaviour
    {
        // Unity's main camera is the one tagged so; with no tags here, the first active camera
        public static Camera main => (Camera)FindObjectOfType(typeof(Camera));

        [field: SerializeField]
        public float orthographicSize { get; set; } = 5f;

        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>
        /// The screen point is ignored: the ray always starts at the camera and points along its
        /// forward axis, where Unity aims it through that point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos) => new Ray(transform.position, transform.rotation * new Vector3(0, 0, 1));
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// No state changes here; Unity's Animator switches to the named state.
        /// </summary>
        public void Play(string stateName)
        {
        }
    }

    public sealed class Canvas : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField]
        public float alpha { get; set; } = 1f;

        [field: SerializeField]
        public bool blocksRaycasts { get; set; } = true;

        [field: SerializeField]
        public bool interactable { get; set; } = true;
    }
}
