// Stand-in for the game: the configuration replicator (settings received over the network), the
// configuration it fills, and FishNet's InstanceFinder/NetworkManager whose role the host sets.
#if IL2CPP
namespace Il2CppScheduleOne.ItemFramework
#else
namespace ScheduleOne.ItemFramework
#endif
{
    // One named text field of a configuration.
    public class StringField
    {
        public string Name;
        public string Value;
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.EntityFramework
#else
namespace ScheduleOne.EntityFramework
#endif
{
    using System.Collections.Generic;
#if IL2CPP
    using Il2CppScheduleOne.ItemFramework;
#else
    using ScheduleOne.ItemFramework;
#endif

    public class EntityConfiguration
    {
        public string Name;
        public readonly List<StringField> Fields = new List<StringField>();

        public StringField GetField(string name)
        {
            var f = Fields.Find(x => x.Name == name);
            if (f == null) Fields.Add(f = new StringField { Name = name });
            return f;
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Management
#else
namespace ScheduleOne.Management
#endif
{
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using UnityEngine.Events;
#if IL2CPP
    using Il2CppScheduleOne.EntityFramework;
#else
    using ScheduleOne.EntityFramework;
#endif

    public class ConfigurationReplicator : MonoBehaviour
    {
        // Assigned once the configured entity has loaded; fields may arrive before that.
        public EntityConfiguration Configuration;

        // Unused slots: the compiler numbers ReceiveStringField's closure class by the method's
        // position among the members, and the mod's patches look for <>c__DisplayClass19_0.
        static int slot1, slot2, slot3, slot4, slot5, slot6, slot7, slot8, slot9, slot10, slot11, slot12, slot13, slot14, slot15, slot16, slot17, slot18;

        // The received field is applied by a listener of a UnityEvent. Do dereferences
        // Configuration, so it throws NullReferenceException while none is assigned.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveStringField(string fieldName, string value)
        {
            void Do()
            {
                Configuration.GetField(fieldName).Value = value;
                Console.WriteLine("[Config] " + Configuration.Name + "." + fieldName + " = " + value);
            }
            var apply = new UnityEvent();
            apply.AddListener(Do);
            apply.Invoke();
        }
    }
}

#if IL2CPP
namespace Il2CppFishNet.Managing
#else
namespace FishNet.Managing
#endif
{
    public class NetworkManager
    {
        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
    }
}

#if IL2CPP
namespace Il2CppFishNet
#else
namespace FishNet
#endif
{
#if IL2CPP
    using Il2CppFishNet.Managing;
#else
    using FishNet.Managing;
#endif

    // Null in single player; the host sets it when it starts as server and/or client.
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; set; }
    }
}
