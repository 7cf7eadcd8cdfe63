// Stand-in for the Unity engine's scene objects, written from src's calls with Unity's conventions:
// a destroyed object compares equal to null, destroying a GameObject takes its children too, and the
// host (the example or a test) calls the callbacks and sets the time itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61,
	}

	public class Object
	{
		bool destroyed;

		public virtual string name { get; set; }
		public HideFlags hideFlags { get; set; }

		internal virtual void OnDestroyed()
		{
			destroyed = true;
		}

		/// <summary>
		/// Destruction takes effect at once here, children and components included; Unity defers
		/// Destroy to the end of the frame, and only DestroyImmediate acts at once.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj != null) { obj.OnDestroyed(); }
		}

		public static void DestroyImmediate(Object obj)
		{
			Destroy(obj);
		}

		/// <summary>Copies a GameObject and its components under parent, keeping the local placement.</summary>
		public static Object Instantiate(Object original, Transform parent)
		{
			// Only a GameObject is accepted, and only its own components are copied, each
			// shallowly by MemberwiseClone, without its children; Unity also takes a Component and
			// copies the whole hierarchy.
			var source = (GameObject)original;
			var copy = new GameObject(source.name + "(Clone)") { hideFlags = source.hideFlags };
			copy.transform.SetParent(parent, false);
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			copy.transform.localScale = source.transform.localScale;
			foreach (Component c in source.components)
			{
				if (c is Transform) { continue; }
				var clone = (Component)c.MemberwiseClone();
				clone.gameObject = copy;
				copy.components.Add(clone);
			}
			return copy;
		}

		public static implicit operator bool(Object obj)
		{
			return !ReferenceEquals(obj, null) && !obj.destroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = !a, bNull = !b;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Object o && this == o;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			components.Add(new Transform { gameObject = this });
		}

		public Transform transform { get { return (Transform)components[0]; } }

		public T AddComponent<T>() where T : Component, new()
		{
			// No Awake or OnEnable runs here, whereas Unity calls them as the component is added.
			var c = new T { gameObject = this };
			components.Add(c);
			return c;
		}

		public T GetComponent<T>() where T : Component
		{
			foreach (Component c in components)
			{
				if (c is T t) { return t; }
			}
			return null;
		}

		internal override void OnDestroyed()
		{
			base.OnDestroyed();
			Transform t = transform;
			while (t.childCount > 0) { Destroy(t.GetChild(t.childCount - 1).gameObject); }
			t.SetParent(null, false);
			foreach (Component c in components) { c.OnDestroyed(); }
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }

		public override string name
		{
			get { return gameObject.name; }
			set { gameObject.name = value; }
		}

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class MonoBehaviour : Component
	{
	}

	/// <summary>
	/// localToWorldMatrix = parent's * TRS(local); lossyScale is the product of the local scales.
	/// </summary>
	public class Transform : Component
	{
		Transform _parent;
		readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		/// <summary>Setting it keeps the world position, rotation and scale.</summary>
		public Transform parent
		{
			get { return _parent; }
			set { SetParent(value, true); }
		}

		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			if (_parent != null) { _parent.children.Remove(this); }
			_parent = p;
			if (p != null) { p.children.Add(this); }
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = p != null ? p.lossyScale : Vector3.one;
				localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
			}
		}

		public int childCount { get { return children.Count; } }

		public Transform GetChild(int index) { return children[index]; }

		public Vector3 position
		{
			get { return _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
			set { localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}

		public Quaternion rotation
		{
			get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
			set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
		}

		public Vector3 lossyScale
		{
			get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return _parent == null ? local : _parent.localToWorldMatrix * local;
			}
		}

		/// <summary>S^-1 * R^-1 * T^-1, then the parent's.</summary>
		public Matrix4x4 worldToLocalMatrix
		{
			get
			{
				Vector3 s = localScale;
				Matrix4x4 local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
					* Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
					* Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
				return _parent == null ? local : local * _parent.worldToLocalMatrix;
			}
		}
	}

	/// <summary>Settable by the host, which plays the engine's frame loop.</summary>
	public static class Time
	{
		public static float time { get; set; }
		public static float deltaTime { get; set; }
	}

	/// <summary>Writes to standard error.</summary>
	public static class Debug
	{
		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}

		public static void LogErrorFormat(string format, params object[] args)
		{
			LogError(string.Format(format, args));
		}

		public static void LogWarning(object message, Object context)
		{
			// The context's name is appended to the text; Unity leaves the text as it is and uses
			// the context only to highlight the object in the editor.
			Console.Error.WriteLine("Warning: " + message + (context ? " (" + context.name + ")" : ""));
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			LogWarning(string.Format(format, args), null);
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly float min;
		public readonly float max;

		public RangeAttribute(float min, float max)
		{
			this.min = min;
			this.max = max;
		}
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public sealed class HeaderAttribute : Attribute
	{
		public readonly string header;

		public HeaderAttribute(string header)
		{
			this.header = header;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string menuName)
		{
			componentMenu = menuName;
		}

		public string componentMenu { get; private set; }
	}
}
