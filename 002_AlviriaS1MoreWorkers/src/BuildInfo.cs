[assembly: MelonLoader.MelonInfo(typeof(Alviria.S1.MoreWorkers.MoreWorkersMod), Alviria.S1.MoreWorkers.BuildInfo.Name, Alviria.S1.MoreWorkers.BuildInfo.Version, Alviria.S1.MoreWorkers.BuildInfo.Author)]
[assembly: MelonLoader.MelonGame("TVGS", "Schedule I")]
namespace System.Runtime.CompilerServices{[AttributeUsage(AttributeTargets.Assembly,AllowMultiple=true)]internal sealed class IgnoresAccessChecksToAttribute:Attribute{public IgnoresAccessChecksToAttribute(string assemblyName){}}}
namespace Alviria.S1.MoreWorkers
{
    /// <summary>
    /// Name, author and version constants for the mod; Version is "1.0.9".
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// These stay const because the assembly attributes need compile-time constant arguments,
        /// so the values are fixed when the mod is built.
        /// </summary>
        public const string Name = "More Workers";
        public const string Author = "Alviria";
        public const string Version = "1.0.9";
    }

}
