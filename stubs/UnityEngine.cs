// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.UI), TextMesh Pro (TMPro) and
// InControl: the members the plug-in and its host use, with plain behaviour. There is no renderer, physics step or
// player loop: the host moves Time on and calls the game's methods itself.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class Object
    {
        // Every object made, so that FindObjectsOfType and Resources.FindObjectsOfTypeAll can search them.
        static readonly List<Object> all = new List<Object>();

        public Object()
        {
            all.Add(this);
        }

        public virtual string name { get; set; }

        /// <summary>Active objects only: a component counts while its GameObject is active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Unity also leaves out assets that are not in a scene. This stub counts any object
            // made that is active.
            return all.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy ?? true).ToArray();
        }

        internal static T[] FindAll<T>() => all.OfType<T>().ToArray();

        /// <summary>The stand-in unloads nothing when a scene loads, so every object already survives it.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T) Instantiate((Object) original);
        }

        /// <summary>A copy of a GameObject with its components and children, or of a Component's GameObject, returning the copy's matching component.</summary>
        public static Object Instantiate(Object original)
        {
            if(original is Component c)
                return Copy(c.gameObject, null).components[c.gameObject.components.IndexOf(c)];
            if(original is GameObject g)
                return Copy(g, null);
            var o = (Object) original.MemberwiseClone();
            all.Add(o);
            return o;
        }

        static GameObject Copy(GameObject g, Transform parent)
        {
            var copy = new GameObject(parent == null ? g.name + "(Clone)" : g.name) { layer = g.layer };
            copy.SetActive(g.activeSelf);
            copy.transform.position = g.transform.position;
            copy.transform.localScale = g.transform.localScale;
            copy.transform.SetParent(parent, true);
            // Components are copied with MemberwiseClone, so a field pointing at another object of
            // the original still points there. Unity's Instantiate remaps references within the
            // copied hierarchy to the copy.
            foreach(var c in g.components.Skip(1)) {
                var clone = (Component) c.MemberwiseClone();
                all.Add(clone);
                copy.Attach(clone);
            }
            foreach(var child in g.transform.children)
                Copy(child.gameObject, copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        // The transform is always the first component.
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach(var t in components)
                if(t != typeof(RectTransform))
                    AddComponent(t);
        }

        public Transform transform => (Transform) components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        public Component AddComponent(Type type) => Attach((Component) Activator.CreateInstance(type, true));

        // As Unity does, a component's Awake runs as soon as it is added.
        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            // In this stub, Awake runs even on an inactive GameObject. Unity holds it back until
            // the object first becomes active.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        void Collect<T>(bool includeInactive, List<T> results)
        {
            if(!includeInactive && !activeInHierarchy)
                return;
            results.AddRange(components.OfType<T>());
            foreach(var child in transform.children)
                child.gameObject.Collect(includeInactive, results);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            gameObject.GetComponentsInChildren(includeInactive, found);
            return found.FirstOrDefault();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Position is kept in world space; the scale is local, and lossyScale multiplies in the parents'.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        /// <summary>
        /// worldPositionStays is ignored here. Position is stored in world space, so it always
        /// stays. With false, Unity keeps the local position instead, so the object moves.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum ForceMode { Acceleration = 5 }

    /// <summary>Forces add up into velocity and torques into angularVelocity, as an acceleration over one physics step.</summary>
    public class Rigidbody : Component
    {
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// This stub does not tie this to transform.position, so the host copies between them
        /// itself. Unity syncs the two during its physics step.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Velocity changes at once here, by force times fixedDeltaTime, whatever the mode. In
        /// Unity a force takes effect in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force * Time.fixedDeltaTime;

        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque * Time.fixedDeltaTime;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>The angle between two directions in degrees, 0 to 180.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = from.magnitude * to.magnitude;
            if(d < 1e-15f)
                return 0f;
            float cos = (from.x * to.x + from.y * to.y + from.z * to.z) / d;
            return MathF.Acos(Math.Clamp(cos, -1f, 1f)) * 57.29578f;
        }

        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * MathF.PI / 360f;
            Vector3 a = axis * (MathF.Sin(half) / axis.magnitude);
            return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
        }

        /// <summary>The inverse of a unit rotation.</summary>
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    /// <summary>The host moves time on each frame.</summary>
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public static class QualitySettings
    {
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class LayerMask
    {
        /// <summary>The project's layer names (Unity keeps them in its settings); the game names its own.</summary>
        public static readonly string[] Names = new string[32];

        static LayerMask() => new[] { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" }.CopyTo(Names, 0);

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public static class Resources
    {
        /// <summary>Every object, active or not, assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;

        /// <summary>The enabled cameras in active GameObjects.</summary>
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Unity's Sprite has no public constructor; sprites come from Sprite.Create or from
        /// assets.
        /// </summary>
        public Sprite(string name, Vector4 border)
        {
            this.name = name;
            this.border = border;
        }

        public Vector4 border { get; }
    }

    public class SpriteRenderer : Component
    {
    }

    /// <summary>
    /// Unity's Material needs a shader or a material to copy when it is built. This stub takes
    /// neither.
    /// </summary>
    public class Material : Object
    {
        public Color color { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    using System;

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The host builds the scene's objects; loading it raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public string text { get; set; }
    }
}

namespace InControl
{
    public class InputDevice
    {
    }
}
