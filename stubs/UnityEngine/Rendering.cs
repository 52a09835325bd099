// Stand-in of Unity's meshes, renderers, textures and assets for the Coastal Fishing mod: not the real engine.
// Nothing is drawn: each keeps its values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object { public Bounds bounds; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class LODGroup : Component { }
    /// <summary>
    /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }
    public sealed class Material : Object
    {
        public Color color = Color.white;
        public Shader shader;
        public Material(Shader shader) => this.shader = shader;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        protected virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world box of its mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = RenderedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh RenderedMesh => sharedMesh;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];
    }

    public enum TextureFormat { RGBA32 = 4 }
    public class Texture : Object { public int width, height; }
    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// This is empty here, so no pixel data is uploaded. Unity copies the set pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is ignored and not kept, while Unity's sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public bool isLooping;
        public bool humanMotion;
    }

    /// <summary>No Unity bundle can be read here: LoadFromFile returns null.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here. Unity also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}
