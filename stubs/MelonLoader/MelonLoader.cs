// Stand-in for the MelonLoader mod loader: the mod base class and its lifecycle, the assembly
// attributes the host uses to find the mod, per-mod console loggers and the UserData folder.
// Only the members the mod and the example host call. Preferences are in MelonPreferences.cs.
using System;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string game) { Developer = developer; Name = game; }
        public string Developer { get; }
        public string Name { get; }
    }

    // Logger of mod T, named after the MelonInfo of T's assembly.
    public static class Melon<T> where T : MelonMod
    {
        public static MelonLogger.Instance Logger { get; } = new MelonLogger.Instance(
            (typeof(T).Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? typeof(T).Name).Replace(' ', '_'));
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string message) => Console.WriteLine("[" + _name + "] " + message);
            public void Warning(string message) => Console.WriteLine("[" + _name + "] [Warning] " + message);
            public void Error(string message) => Console.WriteLine("[" + _name + "] [Error] " + message);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game folder is the working directory; UserData is created on first use.
        public static string UserDataDirectory
        {
            get
            {
                string dir = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
