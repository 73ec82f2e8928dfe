// Stand-in for DunGen, the dungeon generator the game builds its interiors with (DunGen,
// DunGen.Graph): data only. Nothing generates here; the host or a test lays the
// generated dungeon into RoundManager.dungeonGenerator.Generator.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public sealed class IntRange
    {
        public int Min, Max;

        public IntRange(int min, int max) { Min = min; Max = max; }
    }

    public sealed class FloatRange
    {
        public float Min, Max;

        public FloatRange(float min, float max) { Min = min; Max = max; }
    }

    public sealed class DoorwaySocket : ScriptableObject
    {
        // Set by reflection: the name stays.
        Vector2 size;
    }

    public sealed class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight = 1f;
    }

    public sealed class Doorway : MonoBehaviour
    {
        // Set by reflection: the name stays.
        DoorwaySocket socket;

        public List<GameObjectWeight> ConnectorPrefabWeights = new();
        public List<GameObjectWeight> BlockerPrefabWeights = new();
        public List<GameObject> ConnectorSceneObjects = new();
        public List<GameObject> BlockerSceneObjects = new();
    }

    public sealed class Tile : MonoBehaviour
    {
        public List<Doorway> Entrances = new();
        public List<Doorway> Exits = new();
    }

    public sealed class GlobalProp : MonoBehaviour
    {
        public int PropGroupID;
        public float MainPathWeight = 1f;
        public float BranchPathWeight = 1f;
        public AnimationCurve DepthWeightScale;
    }

    public sealed class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight, BranchPathWeight;
        public AnimationCurve DepthWeightScale;
        public TileSet TileSet;
    }

    public sealed class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new();
    }

    public sealed class TileSet : ScriptableObject
    {
        public GameObjectChanceTable TileWeights = new();
    }

    public enum BranchCapType { InsteadOf, AsWellAs }

    public sealed class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new();
        public List<TileSet> BranchCapTileSets = new();
        public BranchCapType BranchCapType;
        public IntRange BranchingDepth;
        public IntRange BranchCount;
    }

    public sealed class TileInjectionRule
    {
        public TileSet TileSet;
        public bool IsRequired, CanAppearOnMainPath, CanAppearOnBranchPath;
        public FloatRange NormalizedPathDepth;
        public FloatRange NormalizedBranchDepth;
    }

    // The generated dungeon: its tiles.
    public sealed class Dungeon
    {
        public List<Tile> AllTiles = new();
    }

    public sealed class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
        public Dungeon CurrentDungeon;
    }

    public sealed class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
    }
}

namespace DunGen.Graph
{
    public enum NodeType { Normal, Start, Goal }

    public sealed class GraphNode
    {
        /// <summary>
        /// The flow argument is dropped in this stub; DunGen's GraphNode and GraphLine keep it as
        /// the Graph they belong to.
        /// </summary>
        public GraphNode(DungeonFlow flow) { }

        public NodeType NodeType;
        public float Position;
        public string Label;
        public List<TileSet> TileSets = new();
    }

    public sealed class GraphLine
    {
        public GraphLine(DungeonFlow flow) { }

        public float Position, Length;
        public List<DungeonArchetype> DungeonArchetypes = new();
    }

    public sealed class DungeonFlow : ScriptableObject
    {
        public sealed class GlobalPropSettings
        {
            public int ID;
            public IntRange Count;
        }

        public IntRange Length;
        public IntRange BranchCount;
        public float DoorwayConnectionChance;
        public List<GraphNode> Nodes = new();
        public List<GraphLine> Lines = new();
        public List<GlobalPropSettings> GlobalProps = new();
        public List<TileInjectionRule> TileInjectionRules = new();
    }
}
