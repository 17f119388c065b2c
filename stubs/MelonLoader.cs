/*
 * Stand-in for MelonLoader: the mod base class, the logger, the MelonInfo registration and the
 * loader's own step of finding a mod in an assembly and starting it.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public Harmony HarmonyInstance { get; private set; }

        public virtual void OnInitializeMelon()
        {
        }

        /// <summary>
        /// The loader's step: the type named by the assembly's MelonInfo is created, given a logger
        /// and a Harmony instance under that name, and initialised.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                new MelonLogger.Instance("MelonLoader").Warning("no MelonInfo in " + assembly.GetName().Name + ", nothing loaded");
                return null;
            }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(info.Name);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string s)
            {
                Console.WriteLine("[" + _name + "] " + s);
            }

            public void Warning(string s)
            {
                Console.WriteLine("[" + _name + "] [Warning] " + s);
            }
        }
    }
}
