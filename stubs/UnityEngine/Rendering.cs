// Stand-in for the Unity engine's rendering objects and assets: they hold what src sets on them and
// draw nothing. Shaders and textures are blank placeholders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		TwoSided = 2,
		ShadowsOnly = 3,
	}

	public enum BlendMode
	{
		Zero = 0,
		One = 1,
		DstColor = 2,
		SrcColor = 3,
		OneMinusDstColor = 4,
		SrcAlpha = 5,
		OneMinusSrcColor = 6,
		DstAlpha = 7,
		OneMinusDstAlpha = 8,
		SrcAlphaSaturate = 9,
		OneMinusSrcAlpha = 10,
	}
}

namespace UnityEngine
{
	/// <summary>Arrays are copied in and out, as in Unity.</summary>
	public sealed class Mesh : Object
	{
		Vector3[] _vertices = new Vector3[0];
		Vector2[] _uv = new Vector2[0];
		int[] _triangles = new int[0];

		public Vector3[] vertices
		{
			get { return (Vector3[])_vertices.Clone(); }
			set { _vertices = (Vector3[])value.Clone(); }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])_uv.Clone(); }
			set { _uv = (Vector2[])value.Clone(); }
		}

		public int[] triangles
		{
			get { return (int[])_triangles.Clone(); }
			set { _triangles = (int[])value.Clone(); }
		}

		/// <summary>
		/// Bounds hold only what was last assigned; Unity recomputes them when triangles are
		/// assigned, which this stub does not.
		/// </summary>
		public Bounds bounds { get; set; }
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class MeshRenderer : Component
	{
		MaterialPropertyBlock block = new MaterialPropertyBlock();

		public bool enabled { get; set; } = true;
		public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;
		public Material sharedMaterial { get; set; }
		public int sortingOrder { get; set; }

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			block.CopyFrom(properties);
		}

		public void GetPropertyBlock(MaterialPropertyBlock dest)
		{
			dest.CopyFrom(block);
		}
	}

	public sealed class MaterialPropertyBlock
	{
		Dictionary<int, object> values = new Dictionary<int, object>();

		internal void CopyFrom(MaterialPropertyBlock source)
		{
			values = new Dictionary<int, object>(source.values);
		}

		public void SetFloat(int nameID, float value) { values[nameID] = value; }
		public void SetColor(int nameID, Color value) { values[nameID] = value; }
		public float GetFloat(int nameID) { return values.TryGetValue(nameID, out object v) ? (float)v : 0f; }
		public Color GetColor(int nameID) { return values.TryGetValue(nameID, out object v) ? (Color)v : default(Color); }
	}

	public class Material : Object
	{
		readonly Dictionary<int, int> ints = new Dictionary<int, int>();

		public Material(Shader shader)
		{
			this.shader = shader;
			name = shader ? shader.name : "";
		}

		public Shader shader { get; private set; }
		public Texture mainTexture { get; set; }

		public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
		public void SetInt(int nameID, int value) { ints[nameID] = value; }
		public int GetInt(string name) { return ints.TryGetValue(Shader.PropertyToID(name), out int v) ? v : 0; }
	}

	/// <summary>Find returns a placeholder shader of that name.</summary>
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		Shader(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Every call gives a new shader, even for an unknown name; Unity returns null for a name
		/// it cannot find and the same shader for repeated calls.
		/// </summary>
		public static Shader Find(string name)
		{
			return new Shader(name);
		}

		public static int PropertyToID(string name)
		{
			lock (ids)
			{
				if (!ids.TryGetValue(name, out int id)) { ids[name] = id = ids.Count; }
				return id;
			}
		}
	}

	public class Texture : Object
	{
		public int width { get; set; }
		public int height { get; set; }
	}

	/// <summary>A blank placeholder: it keeps its size and no pixels.</summary>
	public sealed class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}
	}

	public sealed class TextAsset : Object
	{
		readonly byte[] _bytes;

		public TextAsset(ReadOnlySpan<byte> bytes)
		{
			_bytes = bytes.ToArray();
		}

		public byte[] bytes { get { return (byte[])_bytes.Clone(); } }
	}
}
