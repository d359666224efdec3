// Stand-in for the Unity engine (UnityEngine), which can't be had here. It holds the members that
// the plug-in calls and the few that a host needs to drive them (EngineLoop, Input's key sets, the
// fields of Camera, Transform and BoxCollider). Objects live in plain lists; there is no renderer,
// no scene file and no physics beyond ray casts against box colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // An object tests false once destroyed, as in the engine.
        public static implicit operator bool(Object value)
        {
            return value is object && !value.destroyed;
        }

        // Destroying is immediate here. A GameObject takes its children and components with it, and
        // every behaviour on them gets its OnDestroy.
        public static void Destroy(Object value)
        {
            if (value is GameObject gameObject && gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                gameObject.transform.SetParent(null, false);
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                GameObject.live.Remove(gameObject);
            }
            else if (value is MonoBehaviour behaviour && behaviour)
            {
                behaviour.Call("OnDestroy");
            }
            if (value is object)
            {
                value.destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        // The transform is the first Transform type named (RectTransform for UI), else a plain one;
        // the other types named are added as components.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components.Where(type => type != transformType))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        // The components of type T on every live object, as the engine's loop and physics see them.
        internal static IEnumerable<T> LiveComponents<T>()
        {
            return live.SelectMany(gameObject => gameObject.components).OfType<T>();
        }

        public bool activeSelf { get { return active; } }

        public void SetActive(bool value)
        {
            active = value;
        }

        // Finds a component by its class, a base class or an interface.
        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // A new behaviour's Awake runs as it is added, as in the engine.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        // The engine calls the messages (Awake, Update, LateUpdate, OnDestroy) that a behaviour's
        // own class declares, private or not.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        // World-space values; a child does not follow its parent here.
        public Vector3 position;
        public Vector3 forward = new Vector3(0.0f, 0.0f, 1.0f);

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        // The direct child with this name, active or not.
        public Transform Find(string childName)
        {
            return children.FirstOrDefault(child => child.name == childName);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        // With no layout pass, the rectangle is the size that was set.
        public Rect rect { get { return new Rect(sizeDelta.x, sizeDelta.y); } }
    }

    public struct Rect
    {
        public float width;
        public float height;

        public Rect(float width, float height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class RectTransformUtility
    {
        // Screen points map one to one onto the rectangle's local points.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint;
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class Material : Object
    {
    }

    public sealed class Camera : MonoBehaviour
    {
        // Set by the host: the camera that the game renders the player's view with.
        public static Camera main;
    }

    public class Collider : Component
    {
    }

    public sealed class BoxCollider : Collider
    {
        // World-space centre and size of the box.
        public Vector3 center;
        public Vector3 size;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // Each live box collider that the ray enters within maxDistance is hit once, where it
        // enters; a box that holds the ray's origin is not hit. The hits come in no set order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            float length = (float)Math.Sqrt(direction.sqrMagnitude);
            Vector3 unit = direction * (1.0f / length);
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (BoxCollider box in GameObject.LiveComponents<BoxCollider>())
            {
                // Slab test: the ray is inside the box between the latest entry and the earliest
                // exit over the three axes.
                double enter = 0.0;
                double exit = maxDistance;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    double low = box.center[axis] - box.size[axis] / 2.0 - origin[axis];
                    double high = box.center[axis] + box.size[axis] / 2.0 - origin[axis];
                    if (unit[axis] == 0.0f)
                    {
                        exit = low <= 0.0 && high >= 0.0 ? exit : -1.0;
                        continue;
                    }
                    enter = Math.Max(enter, Math.Min(low / unit[axis], high / unit[axis]));
                    exit = Math.Min(exit, Math.Max(low / unit[axis], high / unit[axis]));
                }
                if (enter <= exit && enter > 0.0)
                {
                    hits.Add(new RaycastHit { point = origin + unit * (float)enter, distance = (float)enter, collider = box });
                }
            }
            return hits.ToArray();
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0.0f, 0.0f); } }

        public static Vector2 one { get { return new Vector2(1.0f, 1.0f); } }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static float Distance(Vector2 a, Vector2 b)
        {
            Vector2 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y);
        }
    }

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

        public static Vector3 zero { get { return new Vector3(0.0f, 0.0f, 0.0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        // 0 is x, 1 is y, 2 is z.
        public float this[int axis] { get { return axis == 0 ? x : axis == 1 ? y : z; } }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(Vector3 a, float factor)
        {
            return new Vector3(a.x * factor, a.y * factor, a.z * factor);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }

    public static class Time
    {
        // Real seconds since start; only the frame loop moves it.
        public static float unscaledTime { get; internal set; }

        public static float timeScale { get; set; } = 1.0f;
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282,
        LeftShift = 304,
        LeftControl = 306
    }

    public static class Input
    {
        // Set by the host: the keys held down, and those that went down in this frame.
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }

        // A key that went down in this frame is held in it too.
        public static bool GetKey(KeyCode key)
        {
            return keysHeld.Contains(key) || keysDown.Contains(key);
        }
    }

    // The host's side of the engine: its player loop and scene loading.
    public static class EngineLoop
    {
        // One frame: time moves on by deltaTime, then Update runs on every live behaviour, then
        // LateUpdate; the keys that went down are up again at the frame's end.
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            MonoBehaviour[] behaviours = GameObject.LiveComponents<MonoBehaviour>().ToArray();
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => behaviour))
                {
                    behaviour.Call(message);
                }
            }
            Input.keysDown.Clear();
        }

        // Loading an empty scene destroys every object of the last one.
        public static void LoadEmptyScene()
        {
            foreach (GameObject gameObject in GameObject.live.ToArray())
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
