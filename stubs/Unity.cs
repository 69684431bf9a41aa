// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.AddressableAssets):
// plain objects, components and maths, enough for the plugin to run outside the game. No renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    internal static readonly List<Object> live = new();
    public virtual string name { get; set; }
    bool destroyed;
    public Object() => live.Add(this);
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    /// <summary>
    /// Gives the bare name here; Unity's ToString adds the type in brackets after it.
    /// </summary>
    public override string ToString() => name;

    public static T Instantiate<T>(T original, Transform parent = null) where T : Object {
      var map = new Dictionary<Object, Object>();
      // A component is copied alone and keeps pointing at the original's GameObject; Unity copies
      // the component's whole GameObject and returns the copy's component.
      if (original is GameObject g) Collect(g, map); else map[original] = original.Copy();
      foreach (var o in map.Values) Remap(o, map);
      var clone = (T)map[original];
      clone.name = original.name + "(Clone)";
      if (clone is GameObject c) c.transform.SetParent(parent, false);
      return clone;
    }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
      var clone = Instantiate(original);
      // A component passed here fails, since the cast to GameObject gives null; Unity accepts any
      // Object.
      var t = (clone as GameObject).transform;
      t.position = position;
      t.rotation = rotation;
      return clone;
    }
    Object Copy() { var o = (Object)MemberwiseClone(); live.Add(o); return o; }
    static void Collect(GameObject g, Dictionary<Object, Object> map) {
      map[g] = g.Copy();
      foreach (var c in g.components) map[c] = c.Copy();
      foreach (var child in g.transform.children) Collect(child.gameObject, map);
    }
    // Points a copy's references into the copied hierarchy, and gives it its own lists, as Unity's
    // serialised copy does.
    static void Remap(Object o, Dictionary<Object, Object> map) {
      object Map(object v) => v is Object u && map.TryGetValue(u, out var m) ? m : v;
      for (var t = o.GetType(); t != null; t = t.BaseType)
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          var v = f.GetValue(o);
          if (v is Array a) { var copy = (Array)a.Clone(); for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i)), i); v = copy; }
          else if (v is IList l) { var copy = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) copy.Add(Map(x)); v = copy; }
          else if (v is IDictionary d) { var copy = (IDictionary)Activator.CreateInstance(v.GetType()); foreach (DictionaryEntry e in d) copy[e.Key] = e.Value; v = copy; }
          else v = Map(v);
          f.SetValue(o, v);
        }
    }
    /// <summary>
    /// Destroy takes effect at once here; Unity finishes it after the current frame.
    /// </summary>
    public static void Destroy(Object o) {
      if (!o) return;
      o.destroyed = true;
      live.Remove(o);
      if (o is Component c) c.gameObject.components.Remove(c);
      // Only the GameObject leaves the live list: its components are flagged but still listed for
      // FindObjectsOfTypeAll, and its children stay alive. Unity destroys the whole hierarchy.
      if (o is GameObject g) { g.transform.SetParent(null); foreach (var x in g.components.ToArray()) x.destroyed = true; }
    }
    /// <summary>
    /// Does nothing here; Unity moves the object out of the scene so a scene load keeps it.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) { }
  }

  public class GameObject : Object {
    internal List<Component> components = new();
    public GameObject(string name = "GameObject") { this.name = name; AddComponent<Transform>(); }
    public Transform transform => (Transform)components[0];
    public Component AddComponent(Type type) {
      var c = (Component)Activator.CreateInstance(type);
      c.gameObject = this;
      components.Add(c);
      return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is Object o && o;
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
      GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    /// <summary>
    /// Keeps no active state here; Unity deactivates the object and stops its components' updates.
    /// </summary>
    public void SetActive(bool value) { }
    /// <summary>
    /// Adds a plain Collider and Renderer, where Unity gives a sphere a SphereCollider, a
    /// MeshFilter and a MeshRenderer.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type) {
      var g = new GameObject(type.ToString());
      g.AddComponent<Collider>();
      g.AddComponent<Renderer>();
      return g;
    }
    // Runs the named method, private ones too, on each component, as the engine runs Start and FixedUpdate.
    public void SendMessage(string method) {
      // Calls only parameterless methods and stays silent when no component has one; Unity logs an
      // error then, by default.
      foreach (var c in components.ToArray())
        for (var t = c.GetType(); t != null; t = t.BaseType)
          if (t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } m) {
            m.Invoke(c, null);
            break;
          }
    }
  }
  public enum PrimitiveType { Sphere }

  public class Component : Object {
    public GameObject gameObject;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
  }
  public class Behaviour : Component { }
  public class MonoBehaviour : Behaviour { }
  public class ScriptableObject : Object { }

  public class Transform : Component {
    public Transform parent;
    internal List<Transform> children = new();
    public Vector3 localPosition, localScale = Vector3.one;
    /// <summary>
    /// Kept as its own world value, untouched by the parent; in Unity a child's rotation follows
    /// its parent's.
    /// </summary>
    public Quaternion rotation = Quaternion.identity;
    public Vector3 position {
      // World position adds only the parent's position; Unity also applies the parent's rotation
      // and scale.
      get => parent ? parent.position + localPosition : localPosition;
      set => localPosition = parent ? value - parent.position : value;
    }
    public void SetParent(Transform newParent, bool worldPositionStays = true) {
      var world = position;
      if (parent) parent.children.Remove(this);
      parent = newParent;
      if (parent) parent.children.Add(this);
      if (worldPositionStays) position = world;
    }
  }

  public class Collider : Component { }
  public class Rigidbody : Component { public bool useGravity; }
  public class Light : Behaviour { public Color color; }
  public class Renderer : Component {
    public Material[] sharedMaterials = new Material[1];
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    bool ownMaterial;
    // Like the engine, the first read gives this renderer its own copy of the shared material.
    public Material material {
      get {
        if (!ownMaterial) { sharedMaterial = Object.Instantiate(sharedMaterial); ownMaterial = true; }
        return sharedMaterial;
      }
    }
  }
  public class LineRenderer : Renderer { public float widthMultiplier = 1; }

  public class Material : Object {
    public readonly Dictionary<string, object> properties = new();
    public Material(string name, params string[] propertyNames) {
      this.name = name;
      foreach (var p in propertyNames) properties[p] = null;
    }
    public bool HasProperty(string property) => properties.ContainsKey(property);
    /// <summary>
    /// Setting any name adds it, so HasProperty is true afterwards; in Unity HasProperty reflects
    /// only the shader's properties.
    /// </summary>
    public void SetTexture(string property, Texture value) => properties[property] = value;
    public void SetColor(string property, Color value) => properties[property] = value;
  }
  public class Texture : Object { public int width, height; }
  public class Texture2D : Texture {
    Color[] pixels;
    public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
    public Color GetPixel(int x, int y) => pixels[y * width + x];
    public void Apply() { }
    static readonly byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
    // Reads the size from a PNG header, as ImageConversion.LoadImage would; the pixels are not decoded.
    public bool LoadImage(byte[] data) {
      if (data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
      int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
      (width, height) = (Int(16), Int(20));
      pixels = new Color[width * height];
      return true;
    }
  }
  public class Sprite : Object {
    public Texture2D texture;
    /// <summary>
    /// Rect and pivot are ignored here, unlike Unity.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
  }
  public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() => Object.live.OfType<T>().ToArray();
  }
  public static class Time {
    /// <summary>
    /// time moves only when assigned, as the tests do; Unity advances it itself and does not allow
    /// assigning it.
    /// </summary>
    public static float time, fixedDeltaTime = 0.02f;
  }

  public struct Vector2(float x, float y) { public float x = x, y = y; }
  public struct Rect(float x, float y, float width, float height) { public float x = x, y = y, width = width, height = height; }
  public struct Keyframe { }
  public struct Ray(Vector3 origin, Vector3 direction) { public Vector3 origin = origin, direction = direction.normalized; }
  public struct Color(float r, float g, float b, float a = 1) {
    public float r = r, g = g, b = b, a = a;
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
  }

  public struct Vector3(float x, float y, float z) {
    public float x = x, y = y, z = z;
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
  }

  public struct Quaternion(float x, float y, float z, float w) {
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion AngleAxis(float angle, Vector3 axis) {
      var half = angle * Mathf.Deg2Rad / 2;
      var v = axis.normalized * (float)Math.Sin(half);
      return new(v.x, v.y, v.z, (float)Math.Cos(half));
    }
    // Unity's order: z first, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion LookRotation(Vector3 forward) {
      var f = forward.normalized;
      return Euler(-(float)Math.Asin(f.y) * Mathf.Rad2Deg, (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0);
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
      a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) {
      var u = new Vector3(q.x, q.y, q.z);
      var t = 2 * Vector3.Cross(u, v);
      return v + q.w * t + Vector3.Cross(u, t);
    }
  }

  public static class Mathf {
    public const float Deg2Rad = (float)(Math.PI / 180), Rad2Deg = (float)(180 / Math.PI);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Ceil(float f) => (float)Math.Ceiling(f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
  }
}

namespace UnityEngine.Networking {
  public static class NetworkServer { public static bool active; }
}

namespace UnityEngine.AddressableAssets {
  public static class Addressables {
    /// <summary>What the host has registered under each key.</summary>
    public static readonly Dictionary<string, Object> assets = new();
    public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object => new(assets.TryGetValue(key, out var o) ? o as T : null);
  }
  public readonly struct AsyncOperationHandle<T>(T result) { public T WaitForCompletion() => result; }
}
