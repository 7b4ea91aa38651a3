// Stand-in for Unity's objects and components (UnityEngine), which can't run here: game objects in
// one running scene, their components, the transform hierarchy, copies and the camera.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Copies the object, its components' field values and its children under parent. References
        // to the original's own objects and components point to the copy's, as in Unity.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Copy(original, copies);
            foreach (KeyValuePair<object, object> pair in copies)
            {
                for (Type type = pair.Key.GetType(); type.IsSubclassOf(typeof(Component)) && type != typeof(Transform); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value != null && copies.TryGetValue(value, out object own) ? own : value);
                    }
                }
            }
            copy.transform.Attach(parent);
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<object, object> copies)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                copies[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            }
            foreach (Transform child in original.transform)
            {
                Copy(child.gameObject, copies).transform.Attach(copy.transform);
            }
            return copy;
        }

        public static void Destroy(GameObject obj)
        {
            obj.transform.Attach(null);
            PlayerLoop.Unload(obj);
        }
    }

    public class GameObject : Object
    {
        public int layer;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        // A new object is part of the running scene.
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            PlayerLoop.scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // This object first, then its children, depth first.
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform)
            {
                if (found == null)
                {
                    found = child.gameObject.GetComponentInChildren<T>();
                }
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    // Position and rotation in the world follow the parent's; there is no scale.
    public class Transform : Component, IEnumerable
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();

        // As in Unity, a new parent keeps the world position and rotation.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                Attach(value);
                position = p;
                rotation = r;
            }
        }

        // A new parent that keeps the local position and rotation.
        internal void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }

    public class CharacterController : Component
    {
        public bool enabled = true;
    }

    public class AudioSource : Behaviour
    {
    }

    public class Camera : Behaviour
    {
        // Unity reads these off the screen; here the scene sets them.
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        // Unity's main camera is the one tagged so; here it is the first enabled camera of the scene.
        public static Camera main => PlayerLoop.scene.Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        // A pinhole with a vertical field of view of 60 degrees; (0, 0) is the bottom-left pixel.
        public Ray ScreenPointToRay(Vector3 position)
        {
            double tan = Math.Tan(Math.PI / 6);
            float x = (float)((2 * position.x / pixelWidth - 1) * tan * pixelWidth / pixelHeight);
            float y = (float)((2 * position.y / pixelHeight - 1) * tan);
            float length = (float)Math.Sqrt(x * x + y * y + 1);
            return new Ray(transform.position, transform.rotation * new Vector3(x / length, y / length, 1 / length));
        }
    }
}
