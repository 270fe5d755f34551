// Stand-in for the Unity engine: a scene of game objects and their components, keyboard input as
// the caller sets it, and a raycast that treats every collider as a sphere. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum KeyCode { None, F, LeftControl }

  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

  public struct Vector3
  {
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public Vector3 normalized => this * (1f / MathF.Sqrt(Dot(this, this)));
  }

  public class Object
  {
    /// <summary>A component leaves its object; a game object leaves the scene, and any later search
    /// of it fails.</summary>
    public static void Destroy(Object obj)
    {
      if (obj is Component component)
      {
        component.gameObject.components.Remove(component);
        Physics.colliders.Remove(component as Collider);
      }
      else if (obj is GameObject gameObject)
      {
        foreach (var collider in gameObject.GetComponentsInChildren<Collider>(true))
          Destroy(collider);
        gameObject.transform.parent = null;
        gameObject.destroyed = true;
      }
    }
  }

  public class GameObject : Object
  {
    public string name;
    public int layer;
    public bool activeSelf = true;
    internal bool destroyed;
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name = "New Game Object")
    {
      this.name = name;
      AddComponent<Transform>();
    }

    public Transform transform => (Transform)components[0];

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
      var component = new T { gameObject = this };
      components.Add(component);
      if (component is Collider collider)
        Physics.colliders.Add(collider);
      return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>This object and all below it, depth first; inactive ones and all below them only
    /// when includeInactive is true.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
      if (destroyed)
        throw new InvalidOperationException($"The object {name} has been destroyed");
      if (!activeSelf && !includeInactive)
        return new T[0];
      return components.OfType<T>()
        .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
        .ToArray();
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>(false).FirstOrDefault();
  }

  public class MonoBehaviour : Component { }

  public class Transform : Component
  {
    public Vector3 position;
    internal readonly List<Transform> children = new List<Transform>();
    private Transform _parent;

    public Transform parent
    {
      get => _parent;
      set
      {
        _parent?.children.Remove(this);
        _parent = value;
        _parent?.children.Add(this);
      }
    }
  }

  /// <summary>A sphere around its object's position.</summary>
  public class Collider : Component
  {
    public float radius = 0.5f;
  }

  public struct RaycastHit
  {
    public Collider collider;
    public Vector3 point;
    public float distance;
    public Transform transform => collider.transform;
  }

  public static class Physics
  {
    internal static readonly List<Collider> colliders = new List<Collider>();

    /// <summary>The nearest collider that the ray enters within maxDistance, among those whose
    /// object is active and on a layer in layerMask.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
      hitInfo = default;
      direction = direction.normalized;
      foreach (var collider in colliders)
      {
        var obj = collider.gameObject;
        if (!obj.activeSelf || (layerMask & (1 << obj.layer)) == 0)
          continue;
        var toCentre = collider.transform.position - origin;
        float along = Vector3.Dot(toCentre, direction);
        float missBy = Vector3.Dot(toCentre, toCentre) - along * along;
        float distance = along - MathF.Sqrt(collider.radius * collider.radius - missBy);
        if (missBy <= collider.radius * collider.radius && distance >= 0 && distance <= maxDistance
            && (hitInfo.collider == null || distance < hitInfo.distance))
          hitInfo = new RaycastHit { collider = collider, point = origin + direction * distance, distance = distance };
      }
      return hitInfo.collider != null;
    }
  }

  public static class Input
  {
    /// <summary>The keys held, and the keys pressed this frame, as the caller sets them.</summary>
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
  }
}
