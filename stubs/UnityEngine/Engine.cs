// Stand-in for Unity's engine services (UnityEngine), which can't run here: physics rays, the log,
// frame time, JSON, and the player loop that runs the scripts of the scene.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Physics
    {
        // The nearest object of the scene on a masked layer, each taken as a unit cube at its position.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit { distance = maxDistance };
            foreach (GameObject o in PlayerLoop.scene.Where(o => (layerMask & (1 << o.layer)) != 0))
            {
                Vector3 from = origin - o.transform.position;
                float[] start = { from.x, from.y, from.z }, step = { direction.x, direction.y, direction.z };
                float enter = 0, leave = hitInfo.distance;
                for (int axis = 0; axis < 3; axis++)
                {
                    float a = (-0.5f - start[axis]) / step[axis], b = (0.5f - start[axis]) / step[axis];
                    enter = Math.Max(enter, Math.Min(a, b));
                    leave = Math.Min(leave, Math.Max(a, b));
                }
                if (enter < leave)
                {
                    hitInfo = new RaycastHit { distance = enter, transform = o.transform };
                }
            }
            return hitInfo.transform != null;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        // Nothing is drawn here.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }
    }

    public static class Time
    {
        // Seconds since the previous frame.
        public static float deltaTime;
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);

        // Fills a new object without calling a constructor, so fields missing from the JSON keep 0.
        public static T FromJson<T>(string json)
        {
            object obj = RuntimeHelpers.GetUninitializedObject(typeof(T));
            JsonConvert.PopulateObject(json, obj);
            return (T)obj;
        }
    }

    // Plays the engine's part: each frame calls Start once and then Update on each enabled
    // MonoBehaviour of the scene, and quitting calls OnApplicationQuit. An exception from a script, on
    // the loop or on a thread of its own, is printed and the loop goes on, as in Unity.
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;

        static PlayerLoop()
        {
            ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Console.WriteLine(e);
                return true;
            });
        }

        // Takes the object and its children out of the running scene, as a prefab that is copied
        // with Instantiate.
        public static void Prefab(GameObject prefab) => Unload(prefab);

        internal static void Unload(GameObject obj)
        {
            scene.Remove(obj);
            foreach (Transform child in obj.transform)
            {
                Unload(child.gameObject);
            }
        }

        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = (float)(now - lastFrame);
            lastFrame = now;
            List<MonoBehaviour> scripts = Scripts();
            foreach (MonoBehaviour script in scripts.Where(s => s.enabled && started.Add(s)))
            {
                Call(script, "Start");
            }
            foreach (MonoBehaviour script in scripts.Where(s => s.enabled))
            {
                Call(script, "Update");
            }
        }

        // After quitting, the scene is empty.
        public static void Quit()
        {
            foreach (MonoBehaviour script in Scripts())
            {
                Call(script, "OnApplicationQuit");
            }
            scene.Clear();
            started.Clear();
        }

        static List<MonoBehaviour> Scripts() => scene.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

        static void Call(MonoBehaviour script, string method)
        {
            try
            {
                script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(script, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}
