// Stand-in for the Unity engine (namespace UnityEngine): a plain replacement with only the members
// that the launcher and the player's part call, so that the launcher builds and runs outside Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

public enum RuntimePlatform
{
    OSXEditor,
    OSXPlayer,
    WindowsPlayer,
    WindowsEditor,
    LinuxPlayer,
    LinuxEditor
}

public class GameObject
{
    private readonly List<Component> components = new List<Component>();

    public string name;

    public GameObject(string name)
    {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Player.Unstarted.Add(behaviour);
        }
        return component;
    }

    internal T GetComponent<T>()
    {
        return components.OfType<T>().FirstOrDefault();
    }
}

public class Component
{
    public GameObject gameObject { get; internal set; }

    // The stand-in has no hierarchy: the search covers the component's own GameObject, as Unity's does.
    public T GetComponentInChildren<T>()
    {
        return gameObject.GetComponent<T>();
    }
}

public class MonoBehaviour : Component
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        Coroutine coroutine = new Coroutine { Owner = this, Routine = routine };
        Player.Coroutines.Add(coroutine);
        Player.Resume(coroutine);
        return coroutine;
    }

    public void StopAllCoroutines()
    {
        Player.Coroutines.RemoveAll(coroutine => coroutine.Owner == this);
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour Owner;
    internal IEnumerator Routine;
    internal bool Finished;
}

public abstract class AsyncOperation
{
    public abstract bool isDone { get; }
}

// The frame loop of Unity's player: each call runs one frame.
public static class Player
{
    internal static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
    internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

    internal static int FrameCount { get; private set; }

    public static void RunFrame()
    {
        FrameCount++;
        List<Coroutine> waiting = Coroutines.ToList();
        List<MonoBehaviour> starting = Unstarted.ToList();
        Unstarted.Clear();
        foreach (MonoBehaviour behaviour in starting)
        {
            // Only Start is looked up and called here, on the first frame after AddComponent;
            // unlike Unity, which calls Awake at once and Update every frame, this stub never
            // calls Awake, OnEnable or Update.
            behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
        foreach (Coroutine coroutine in waiting)
        {
            object wait = coroutine.Routine.Current;
            bool waitIsOver = wait is AsyncOperation operation ? operation.isDone : wait is Coroutine inner ? inner.Finished : true;
            if (waitIsOver && Coroutines.Contains(coroutine))
            {
                Resume(coroutine);
            }
        }
    }

    internal static void Resume(Coroutine coroutine)
    {
        if (!coroutine.Routine.MoveNext())
        {
            coroutine.Finished = true;
            Coroutines.Remove(coroutine);
        }
    }
}

public static class Application
{
    public static event Action quitting;

    public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

    public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UnityTemporaryCache")).FullName;

    public static string dataPath => AppContext.BaseDirectory;

    public static void Quit()
    {
        // Unlike Unity's player, where Quit ends the application after raising quitting, this stub
        // only raises the event and the process keeps running.
        quitting?.Invoke();
    }
}

public static class Debug
{
    public static void Log(object message)
    {
        Console.Error.WriteLine(message);
    }
}

public static class JsonUtility
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

    public static T FromJson<T>(string json)
    {
        // Unity's JsonUtility throws on JSON whose top level is an array; this stub deserializes
        // it, and FillMissingObjects then walks each element.
        T value = JsonSerializer.Deserialize<T>(json, Options);
        FillMissingObjects(value);
        return value;
    }

    // As in Unity, a field of a [Serializable] class type that the JSON leaves out is an empty object, never null.
    private static void FillMissingObjects(object value)
    {
        if (value is Array items)
        {
            foreach (object item in items)
            {
                FillMissingObjects(item);
            }
            return;
        }
        foreach (FieldInfo field in value?.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance) ?? new FieldInfo[0])
        {
            if (field.GetValue(value) == null && field.FieldType != typeof(string) && field.FieldType.IsDefined(typeof(SerializableAttribute)))
            {
                field.SetValue(value, Activator.CreateInstance(field.FieldType));
            }
            FillMissingObjects(field.GetValue(value));
        }
    }
}
