// Stand-in for UnityEngine's objects, game objects, components and transforms, and for the engine's frame loop
// (Engine.Step), which the host's part drives.
using System.Reflection;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine
{
	public class Object
	{
		internal static readonly List<Object> live = new List<Object>();
		private bool destroyed;
		private string objectName;

		public Object() => live.Add(this);

		public virtual string name { get => objectName; set => objectName = value; }

		// A destroyed object equals null, as in the engine.
		private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();

		// Copies a whole tree; references inside it are pointed at the copies.
		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			var map = new Dictionary<Object, Object>();
			// Only a GameObject original works in this stub. The cast throws for a component,
			// which Unity also accepts, copying that component's whole object and returning the
			// copied component.
			CopyTree((GameObject)(Object)original, map);
			foreach (var copy in map.Values)
			{
				for (var type = copy.GetType(); type != typeof(Object); type = type.BaseType)
				{
					foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						var value = field.GetValue(copy);
						if (value is Object o && map.TryGetValue(o, out var twin)) field.SetValue(copy, twin);
						else if (value is List<Component> components) field.SetValue(copy, components.ConvertAll(c => (Component)map[c]));
						else if (value is List<Transform> children) field.SetValue(copy, children.ConvertAll(c => (Transform)map[c]));
					}
				}
			}
			var root = (GameObject)map[original];
			root.transform.parent = null;
			root.transform.SetParent(parent, false);
			return (T)(Object)root;
		}

		private static void CopyTree(GameObject original, Dictionary<Object, Object> map)
		{
			foreach (var o in original.components.Prepend<Object>(original))
			{
				// Copies keep the original's name and get no Awake call here. Unity appends
				// (Clone) to the new root's name and wakes the copied components.
				var copy = (Object)o.MemberwiseClone();
				live.Add(copy);
				map[o] = copy;
			}
			foreach (var child in original.transform.children) CopyTree(child.gameObject, map);
		}

		/// <summary>
		/// Destroys at once in this stub. Unity's Destroy waits until the end of the current frame,
		/// so there the object stays usable until then.
		/// </summary>
		public static void Destroy(Object obj) => DestroyImmediate(obj);

		public static void DestroyImmediate(Object obj)
		{
			if (obj == null) return;
			if (obj is GameObject gameObject)
			{
				foreach (var child in gameObject.transform.children.ToArray()) DestroyImmediate(child.gameObject);
				gameObject.transform.SetParent(null, false);
				foreach (var component in gameObject.components.ToArray()) DestroyImmediate(component);
			}
			else if (obj is Component component)
			{
				component.gameObject.components.Remove(component);
				Engine.Call(component, "OnDestroy");
			}
			obj.destroyed = true;
			live.Remove(obj);
		}
	}

	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		private bool active = true;
		public int layer;

		public GameObject(string name, params Type[] types)
		{
			this.name = name;
			AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
			foreach (var type in types) if (type != typeof(RectTransform)) AddComponent(type);
		}

		public Transform transform => (Transform)components[0];
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		/// <summary>
		/// Only sets the flag: no OnEnable or OnDisable is called here, unlike Unity.
		/// </summary>
		public void SetActive(bool value) => active = value;
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type, true);
			component.gameObject = this;
			components.Add(component);
			Engine.Call(component, "Awake");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			void Collect(Transform t)
			{
				if (!includeInactive && !t.gameObject.activeInHierarchy) return;
				found.AddRange(t.gameObject.components.OfType<T>());
				foreach (var child in t.children) Collect(child);
			}
			Collect(transform);
			return found.ToArray();
		}

		public T GetComponentInParent<T>(bool includeInactive = false)
		{
			for (var t = transform; t != null; t = t.parent)
				if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.components.OfType<T>().Any()) return t.GetComponent<T>();
			return default;
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
		public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour { }

	public class Transform : Component
	{
		internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		public Transform parent { get; internal set; }

		// Only local values are kept, as worldPositionStays false does.
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				var local = new Matrix4x4(N.Matrix4x4.CreateScale(localScale.N) * N.Matrix4x4.CreateFromQuaternion(localRotation.q) * N.Matrix4x4.CreateTranslation(localPosition.N));
				return parent == null ? local : parent.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
		public Vector3 position { get => TransformPoint(Vector3.zero); set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		public Quaternion rotation { get => parent == null ? localRotation : parent.rotation * localRotation; set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
		public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
		public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public Transform Find(string path)
		{
			var found = this;
			foreach (var part in path.Split('/')) if ((found = found.children.Find(child => child.name == part)) == null) return null;
			return found;
		}
	}

	public sealed class RectTransform : Transform
	{
		public Vector2 sizeDelta, anchorMin, anchorMax;
		public Vector2 pivot = new Vector2(0.5f, 0.5f);
		/// <summary>
		/// Built from sizeDelta alone. Unity also adds the parent's size times anchorMax minus
		/// anchorMin, so stretched anchors give a different rect there.
		/// </summary>
		public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
		/// <summary>
		/// Stands for localPosition's x and y here. Unity measures it from the anchors' reference
		/// point, which gives the same value only when the anchors sit on the parent's pivot.
		/// </summary>
		public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
	}

	public static class Time
	{
		public static float unscaledTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
	}

	public static class Debug
	{
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
	}

	// The engine's frame loop, run by the host's part.
	public static class Engine
	{
		private static readonly HashSet<Behaviour> started = new HashSet<Behaviour>();

		public static void Step(float deltaTime)
		{
			Time.unscaledDeltaTime = deltaTime;
			Time.unscaledTime += deltaTime;
			var running = Object.live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToArray();
			foreach (var behaviour in running) if (started.Add(behaviour)) Call(behaviour, "Start");
			foreach (var method in new[] { "Update", "LateUpdate" }) foreach (var behaviour in running) if (behaviour != null) Call(behaviour, method);
			foreach (var camera in Object.live.OfType<Camera>().ToArray()) if (camera.isActiveAndEnabled) RenderPipelineManager.EndCameraRendering(camera);
		}

		// Destroys every object and starts the clock again, as a new game would.
		public static void Reset()
		{
			foreach (var root in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(root);
			foreach (var other in Object.live.ToArray()) Object.DestroyImmediate(other);
			started.Clear();
			Time.unscaledTime = 0;
			RenderPipelineManager.Clear();
		}

		internal static void Call(object target, string method) => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
	}
}
