// Stand-in for LethalLevelLoader, the library that carries the moon and its interior into the
// game (LethalLevelLoader): it keeps the registered mods with their levels and flows. The game's
// own flows (the Facility) are registered by the host.
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    public sealed class StringWithRarity
    {
        public StringWithRarity(string name, int rarity)
        {
            Name = name;
            Rarity = rarity;
        }

        public string Name { get; set; }
        public int Rarity { get; set; }
    }

    public sealed class LevelMatchingProperties : ScriptableObject
    {
        public List<StringWithRarity> planetNames = new();
    }

    public class ExtendedContent : ScriptableObject { }

    public sealed class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel;
        public int RoutePrice;
        public float OverrideCameraFarPlaneDistanceOutside;
        public bool OverrideDynamicRiskLevelAssignment;
    }

    public sealed class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow;
        public string DungeonName;
        public float MapTileSize;
        public LevelMatchingProperties LevelMatchingProperties;

        // Internal, as in the library, where a mod reaches it by reflection.
        internal static ExtendedDungeonFlow Create(DungeonFlow dungeonFlow, AudioClip firstTimeDungeonAudio, Vector3 dungeonSizeMin, int dungeonRarity)
        {
            var flow = CreateInstance<ExtendedDungeonFlow>();
            flow.DungeonFlow = dungeonFlow;
            flow.LevelMatchingProperties = CreateInstance<LevelMatchingProperties>();
            return flow;
        }
    }

    public sealed class ExtendedMod : ScriptableObject
    {
        public string ModName;
        public List<ExtendedLevel> ExtendedLevels = new();
        public List<ExtendedDungeonFlow> ExtendedDungeonFlows = new();
        public List<string> StreamingLethalBundleNames = new();

        public static ExtendedMod Create(string modName, string authorName, ExtendedContent[] extendedContents)
        {
            // The author name is dropped here. LethalLevelLoader's ExtendedMod.Create records it
            // on the mod.
            var mod = CreateInstance<ExtendedMod>();
            mod.name = modName;
            mod.ModName = modName;
            mod.ExtendedLevels.AddRange(extendedContents.OfType<ExtendedLevel>());
            mod.ExtendedDungeonFlows.AddRange(extendedContents.OfType<ExtendedDungeonFlow>());
            return mod;
        }
    }

    public static class PatchedContent
    {
        public static readonly List<ExtendedMod> ExtendedMods = new();
        public static readonly List<ExtendedLevel> ExtendedLevels = new();
        public static readonly List<ExtendedDungeonFlow> ExtendedDungeonFlows = new();

        public static void RegisterExtendedMod(ExtendedMod extendedMod)
        {
            ExtendedMods.Add(extendedMod);
            ExtendedLevels.AddRange(extendedMod.ExtendedLevels);
            ExtendedDungeonFlows.AddRange(extendedMod.ExtendedDungeonFlows);
        }
    }
}
