// Stand-in for the Unity engine and its Input System, which no registry serves: only the members
// that Plugin.cs and the example host call. The host drives frames, time, scenes and buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every object that exists now, in the order made; Destroy removes one.
        private static readonly List<Object> _live = new List<Object>();

        public Object()
        {
            _live.Add(this);
        }

        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object => _live.OfType<T>().ToArray();

        public static void Destroy(Object obj) => _live.Remove(obj);
    }

    public class MonoBehaviour : Object
    {
        /// <summary>Calls this behaviour's method of that name, public or not, as Unity calls Awake, Update and OnDestroy.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public static class Time
    {
        /// <summary>Seconds since the game started, unaffected by timeScale; the host sets it each frame.</summary>
        public static float unscaledTime;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : Object
    {
        public List<InputActionMap> actionMaps { get; } = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap { name = name };
            actionMaps.Add(map);
            return map;
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public string name { get; set; }

        public InputAction AddAction(string name)
        {
            var action = new InputAction { name = name };
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            _actions.FirstOrDefault(a => a.name == actionNameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'") : null);
    }

    public class InputAction
    {
        public string name { get; set; }
        public bool enabled { get; private set; }

        /// <summary>Whether the action's button is held down; the host holds and releases it.</summary>
        public bool held;

        public void Enable() => enabled = true;

        public bool IsPressed() => enabled && held;
    }
}
