/*
 * Turns room prefabs loaded from an asset bundle into a DunGen dungeon flow wrapped in a
 * LethalLevelLoader ExtendedDungeonFlow, and later fits those rooms with parts taken from the
 * Facility dungeon. Create runs first: it fills the shared 'rooms' dictionary, gives each room a
 * Tile and Doorways that share one socket, and builds the flow graph through BuildFlow and Set.
 * Finish is called afterwards, possibly many times, and returns false until Furnish has found
 * every Facility part it needs. Furnish walks every transform of every room and adds spawners,
 * global props and scrap spawns where the marker names call for them. The static flags 'finished'
 * and 'furnishing' keep that work to a single run, and Finish then adds "Bikini Bottom" to the
 * flow's planet list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace LethalMoon
{
    /// Builds the diner's dungeon flow from the bundle's rooms. Its doors, entrances,
    /// vents and scrap are copied from the Facility.
    internal static class InteriorSetup
    {
        /// The diner's dungeon name.
        public const string FlowName = "Brinebite Diner";

        /// <summary>
        /// Asset names of the room prefabs and the keys of 'rooms'. Set looks rooms up by these
        /// names, so a name used in BuildFlow but absent here throws KeyNotFoundException. Furnish
        /// visits the rooms in this order.
        /// </summary>
        private static readonly string[] RoomNames =
        {
            "InteriorStart", "InteriorCorridor", "InteriorDeadEnd", "InteriorHall", "InteriorKitchen",
            "InteriorFreezer", "InteriorStairs", "InteriorCellar", "InteriorVault", "InteriorBanquet",
            "InteriorCross", "InteriorLongHall", "InteriorBend", "InteriorStorage", "InteriorGallery",
            "InteriorBoiler", "InteriorQuarters"
        };

        /// Global prop group of the vents.
        private const int VentProps = 5;

        /// Global prop group of the fire exit.
        private const int FireExitProp = 1231;

        /// <summary>
        /// Set by Create; Warn and every log line depend on it.
        /// </summary>
        private static ManualLogSource log;
        private static Dictionary<string, GameObject> rooms;
        private static bool finished;
        /// <summary>
        /// Becomes true once Furnish has passed its checks and starts changing rooms, and is never
        /// reset.
        /// </summary>
        private static bool furnishing;

        internal static ExtendedDungeonFlow Create(AssetBundle bundle, string pluginFolder, ManualLogSource logger)
        {
            log = logger;
            try
            {
                // LoadAsset gives null for a missing name rather than throwing, which the check
                // two lines down catches.
                rooms = RoomNames.ToDictionary(n => n, n => bundle.LoadAsset<GameObject>(n));
                // Assigned before the room check, so the material is set even when Create gives
                // up.
                TideRun.WaterMaterial = bundle.LoadAsset<Material>("InteriorWater");
                if (rooms.Values.Any(r => r == null)) { Warn("room prefabs are missing from the bundle"); return null; }

                // One socket instance is shared by every doorway of every room, so all of them
                // match each other.
                var socket = ScriptableObject.CreateInstance<DoorwaySocket>();
                socket.name = "BrinebiteSocket";
                // The size is written through reflection instead of a public member, as the socket
                // in AddTile is.
                AccessTools.Field(typeof(DoorwaySocket), "size").SetValue(socket, new Vector2(2.4f, 3.95f));
                foreach (var room in rooms.Values) AddTile(room, socket);

                // The factory is looked up by name through reflection and called statically with
                // the built DungeonFlow and three further arguments passed as they stand.
                var flow = (ExtendedDungeonFlow)AccessTools.Method(typeof(ExtendedDungeonFlow), "Create", null, null)
                    .Invoke(null, new object[] { BuildFlow(), null, Vector3.zero, 6 });
                flow.name = "BrinebiteDinerExtendedFlow";
                flow.DungeonName = FlowName;
                flow.MapTileSize = 1f;

                return flow;
            }
            catch (Exception err) { Warn("could not build the diner flow: " + err); return null; }
        }

        /// Furnishes the rooms once and matches the flow to the moon.
        /// Returns false while the Facility's parts are not ready.
        internal static bool Finish(ExtendedDungeonFlow flow)
        {
            try
            {
                // Furnish adds components and moves markers, so a second run would duplicate
                // spawners and props. A run that stops before it changes the rooms leaves
                // 'finished' false, so the next call tries again; one that fails after is not
                // repeated.
                if (!finished)
                {
                    // If an earlier Furnish got past its checks and then threw, 'furnishing' stays
                    // true and this returns false on every later call.
                    if (furnishing || !Furnish()) return false;
                    finished = true;
                }
                // Checked after furnishing, so a flow without matching properties still gets its
                // rooms furnished once, but Finish reports false each time.
                if (flow.LevelMatchingProperties == null)
                {
                    Warn("the diner flow has no matching properties");
                    return false;
                }
                var planetNames = flow.LevelMatchingProperties.planetNames;
                // The Any check stops repeated Finish calls from adding a second entry; the rarity
                // given is 300.
                if (!planetNames.Any(n => n.Name == "Bikini Bottom"))
                    planetNames.Add(new StringWithRarity("Bikini Bottom", 300));
                return true;
            }
            catch (Exception err) { Warn("could not furnish the diner: " + err); return false; }
        }

        /// <summary>Copies the Facility's prefabs, doors and props onto the rooms.</summary>
        private static bool Furnish()
        {
            // The first registered flow named "Facility" is used; if none is loaded yet, Furnish
            // returns false before touching the rooms.
            var facility = PatchedContent.ExtendedDungeonFlows
                .FirstOrDefault(f => f.DungeonName == "Facility");
            if (facility == null) { Warn("Facility dungeon not found"); return false; }

            // Vanilla parts, copied from the Facility's prefabs.
            GameObject mainEntrance = null, fireExit = null, vent = null;
            Quaternion mainTilt = Quaternion.identity, fireTilt = Quaternion.identity, ventTilt = Quaternion.identity;
            ItemGroup scrapGroup = null;
            // Later matches overwrite earlier ones, so each part ends up as the last one found
            // across all Facility prefabs.
            foreach (var p in FacilityPrefabs(facility.DungeonFlow))
            {
                foreach (var spawn in p.GetComponentsInChildren<SpawnSyncedObject>(true))
                {
                    var prefab = spawn.spawnPrefab;
                    if (prefab == null) continue;
                    var entrance = prefab.GetComponentInChildren<EntranceTeleport>(true);
                    // Only teleports that are not the building entrance count; entranceId 0
                    // becomes the main entrance and any other id the fire exit.
                    if (entrance != null && !entrance.isEntranceToBuilding)
                    {
                        if (entrance.entranceId == 0) { mainEntrance = prefab; mainTilt = Tilt(spawn.transform); }
                        else { fireExit = prefab; fireTilt = Tilt(spawn.transform); }
                        continue;
                    }
                    // Spawns that hold an entrance are skipped above, so a vent is only looked for
                    // among the other spawns.
                    if (prefab.GetComponentInChildren<EnemyVent>(true) != null)
                    { vent = prefab; ventTilt = Tilt(spawn.transform); }
                }
                // The scrap group is recognised only by its asset name "GeneralItemClass".
                foreach (var spawner in p.GetComponentsInChildren<RandomScrapSpawn>(true))
                    if (spawner.spawnableItems != null && spawner.spawnableItems.name == "GeneralItemClass")
                        scrapGroup = spawner.spawnableItems;
            }

            // The door: the Facility connector that spawns a lockable door.
            var door = FacilityPrefabs(facility.DungeonFlow).FirstOrDefault(p =>
                p.GetComponent<Tile>() == null
                && p.GetComponentsInChildren<SpawnSyncedObject>(true)
                    .Any(s => s.spawnPrefab != null && s.spawnPrefab.GetComponentInChildren<DoorLock>(true) != null));

            // Each entry pairs a missing flag with its label; with only the vent and the door
            // absent the warning reads "missing vanilla parts: vent, door", and because no room
            // has changed yet Finish will retry.
            var missing = new[] {
                (mainEntrance == null, "main entrance"), (fireExit == null, "fire exit"),
                (vent == null, "vent"), (scrapGroup == null, "scrap group"), (door == null, "door") }
                .Where(m => m.Item1).Select(m => m.Item2).ToArray();
            if (missing.Length > 0) { Warn("missing vanilla parts: " + string.Join(", ", missing)); return false; }
            // From here on the rooms are modified, so a failure past this point is never retried.
            furnishing = true;

            // Doorways: every doorway of the rooms connects through that door.
            foreach (var doorway in rooms.Values.SelectMany(r => r.GetComponentsInChildren<Doorway>(true)))
                doorway.ConnectorPrefabWeights = new List<GameObjectWeight> {
                    new GameObjectWeight { GameObject = door, Weight = 1f } };
            log.LogInfo("BRINEBITE interior: doors from " + door.name);

            int vents = 0, scrapSpots = 0;
            // GetComponentsInChildren with true includes the room root and inactive children.
            foreach (var room in RoomNames.Select(n => rooms[n]))
                foreach (var t in room.GetComponentsInChildren<Transform>(true))
                {
                    // Tags and layers are applied to every transform, whether or not it is also a
                    // part marker.
                    ApplyMarker(t);
                    // Doorway markers were handled in AddTile, and any part not listed here is
                    // ignored.
                    switch (InteriorMarker.Parse(t.name))
                    {
                        case InteriorPart.EntranceSpot:
                            Door(t, mainEntrance, mainTilt);
                            break;
                        case InteriorPart.FireSpot:
                            Door(t, fireExit, fireTilt);
                            // The fire spot's GlobalProp group pairs with the count of exactly one
                            // that BuildFlow gives this group.
                            Prop(t, FireExitProp);
                            break;
                        case InteriorPart.VentSpot:
                            // The vent's floor point is its EnemyVent floorNode and the anchor is
                            // the vent prefab's root position, so the root sits on the marker with
                            // no offset from the wall.
                            Spawner(t, vent, ventTilt, vent.GetComponentInChildren<EnemyVent>(true).floorNode,
                                vent.transform.position, 0f);
                            Prop(t, VentProps);
                            vents++;
                            break;
                        case InteriorPart.ScrapSpot:
                            // A marker in InteriorVault gets six RandomScrapSpawn components with
                            // a 1.6 range, other rooms get one with a 1.0 range; scrapSpots counts
                            // markers, not components.
                            int copies = room.name == "InteriorVault" ? 6 : 1;
                            for (int i = 0; i < copies; i++)
                            {
                                var scrap = t.gameObject.AddComponent<RandomScrapSpawn>();
                                scrap.spawnableItems = scrapGroup;
                                scrap.itemSpawnRange = room.name == "InteriorVault" ? 1.6f : 1f;
                            }
                            scrapSpots++;
                            break;
                    }
                }
            log.LogInfo($"BRINEBITE interior: diner ready tiles={rooms.Count} vents={vents} scrapSpots={scrapSpots}");
            return true;
        }

        /// Every prefab the Facility can place: its tiles, then their connectors and blockers.
        private static IEnumerable<GameObject> FacilityPrefabs(DungeonFlow flow)
        {
            // Gathers tile sets from the graph nodes, from every line archetype (normal and branch
            // cap) and from the injection rules, drops null sets and null prefabs, and keeps each
            // prefab once.
            var tilePrefabs = flow.Nodes.SelectMany(n => n.TileSets)
                .Concat(flow.Lines.SelectMany(l => l.DungeonArchetypes)
                    .SelectMany(a => a.TileSets.Concat(a.BranchCapTileSets)))
                .Concat(flow.TileInjectionRules.Select(r => r.TileSet))
                .Where(s => s != null)
                .SelectMany(s => s.TileWeights.Weights).Select(w => w.Value).Where(v => v != null)
                .Distinct().ToList();
            // Then collects the connector and blocker prefabs of every doorway on those tiles.
            // Tiles come first in the result, and the door search in Furnish tells the two groups
            // apart by the missing Tile.
            var connectors = tilePrefabs.SelectMany(t => t.GetComponentsInChildren<Doorway>(true))
                .SelectMany(d => d.ConnectorPrefabWeights.Select(w => w.GameObject)
                    .Concat(d.BlockerPrefabWeights.Select(w => w.GameObject)))
                .Where(p => p != null).Distinct().ToList();
            return tilePrefabs.Concat(connectors);
        }

        /// <summary>
        /// Keeps the spawner's world pitch and roll and drops its yaw, which Spawner later sets
        /// from the marker; a spawner at (0, 90, 0) gives the identity.
        /// </summary>
        private static Quaternion Tilt(Transform spawner) =>
            Quaternion.Euler(spawner.eulerAngles.x, 0f, spawner.eulerAngles.z);

        /// Puts an entrance prefab into its wall.
        private static void Door(Transform marker, GameObject prefab, Quaternion tilt)
        {
            // Furnish only passes prefabs in which it found an EntranceTeleport. The anchor is the
            // world centre of the teleport's box collider, or the teleport position if it has
            // none, and the prefab is set 0.35 out from the wall.
            var exit = prefab.GetComponentInChildren<EntranceTeleport>(true);
            var box = exit.GetComponent<BoxCollider>();
            var anchor = box == null ? exit.transform.position : box.transform.TransformPoint(box.center);
            Spawner(marker, prefab, tilt, exit.entrancePoint, anchor, 0.35f);
        }

        /// <summary>
        /// Stands a prefab on the marker. The prefab is tilted by 'tilt'; its floor point is
        /// placed on the room's floor and its anchor is set 'outFromWall' out along the
        /// marker's forward. The marker's children keep their places.
        /// </summary>
        private static void Spawner(Transform marker, GameObject prefab, Quaternion tilt,
            Transform floorPoint, Vector3 anchor, float outFromWall)
        {
            // The children's world poses are recorded before the marker moves and restored at the
            // end, so blockers or props under it stay in place.
            var children = marker.Cast<Transform>().Select(c => (c, c.position, c.rotation)).ToArray();
            var root = prefab.transform;
            // Maps a world point into the prefab root's frame (position and rotation, not scale)
            // and then applies the tilt.
            Vector3 Relative(Vector3 world) => tilt * (Quaternion.Inverse(root.rotation) * (world - root.position));
            var floor = Relative(floorPoint == null ? root.position : floorPoint.position);
            var outer = Relative(anchor);
            // Horizontal vector from the anchor to the floor point. When it is longer than 0.1 the
            // yaw turns it onto the marker's forward: outDir (1,0,0) with forward (0,0,1) gives a
            // signed angle of -90, which carries +x onto +z. When it is shorter, the marker's
            // current rotation is used.
            var outDir = floor - outer;
            outDir.y = 0f;
            var angle = outDir.magnitude > 0.1f
                ? Quaternion.Euler(0f, Vector3.SignedAngle(outDir, marker.forward, Vector3.up), 0f)
                : marker.rotation;
            // World point where the anchor should end up, 'outFromWall' in front of the marker.
            var at = marker.position + marker.forward * outFromWall;
            var origin = angle * outer;
            // Places the marker so that the rotated anchor lands on 'at' in x and z and the
            // rotated floor point sits 0.1 above the room root's height.
            marker.SetPositionAndRotation(
                new Vector3(at.x - origin.x, (marker.root.position.y + 0.1f) - (angle * floor).y, at.z - origin.z),
                angle * tilt);
            foreach (var (c, p, r) in children) c.SetPositionAndRotation(p, r);
            marker.gameObject.AddComponent<SpawnSyncedObject>().spawnPrefab = prefab;
            log.LogInfo($"BRINEBITE interior: {marker.root.name}/{marker.name} -> {prefab.name} "
                      + $"floor={floor:F2} anchor={outer:F2} " +
                        $"scale={root.localScale:F2} tilt={tilt.eulerAngles:F0} placed={marker.position:F2}");
        }

        /// <summary>
        /// Equal main and branch weights and a flat depth curve of 1 give the marker the same
        /// chance anywhere in the dungeon.
        /// </summary>
        private static void Prop(Transform marker, int group)
        {
            var p = marker.gameObject.AddComponent<GlobalProp>();
            p.PropGroupID = group;
            p.MainPathWeight = 1f;
            p.BranchPathWeight = 1f;
            p.DepthWeightScale = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        }

        /// <summary>Applies a marker's tag and layer to its object.</summary>
        private static void ApplyMarker(Transform child)
        {
            // A name that is not a scene marker leaves the object untouched.
            if (!SceneMarker.TryParse(child.name, out var tag, out var layer)) return;
            // NameToLayer gives -1 for an unknown layer name, so such a layer is skipped; the tag
            // is set without that check.
            if (layer != null && LayerMask.NameToLayer(layer) >= 0)
                child.gameObject.layer = LayerMask.NameToLayer(layer);
            if (tag != null) child.gameObject.tag = tag;
        }

        /// Makes the room a tile with a doorway at each doorway marker; the marker's
        /// children are the doorway's blockers.
        private static void AddTile(GameObject room, DoorwaySocket socket)
        {
            room.AddComponent<Tile>();
            // The doorway's socket field is set through reflection, as the socket size is in
            // Create.
            var socketField = AccessTools.Field(typeof(Doorway), "socket");
            foreach (var t in room.GetComponentsInChildren<Transform>(true))
            {
                if (InteriorMarker.Parse(t.name) != InteriorPart.Doorway) continue;
                var d = t.gameObject.AddComponent<Doorway>();
                socketField.SetValue(d, socket);
                // Direct children of the doorway marker become its blockers, and no connector
                // scene objects are used.
                d.BlockerSceneObjects = t.Cast<Transform>().Select(c => c.gameObject).ToList();
                d.ConnectorSceneObjects = new List<GameObject>();
            }
            if (room.name != "InteriorStairs") return;
            // Stairs are entered by the highest doorway and left by the lowest.
            var doorways = room.GetComponentsInChildren<Doorway>(true)
                .OrderByDescending(d => d.transform.position.y).ToArray();
            var tile = room.GetComponent<Tile>();
            tile.Entrances = new List<Doorway> { doorways[0] };
            tile.Exits = new List<Doorway> { doorways[doorways.Length - 1] };
        }

        private static DungeonFlow BuildFlow()
        {
            // The graph runs from a Start node holding InteriorStart to a Goal node holding
            // InteriorVault, joined by one line across the whole length that uses the archetype.
            var start = Set("BrinebiteStartSet", ("InteriorStart", 1f));
            // Weights are relative within the set: corridor has 3 of the 18 total, banquet 1 of
            // 18. InteriorStairs is in this set and is also injected on its own below.
            var path = Set("BrinebitePathSet",
                ("InteriorCorridor", 3f), ("InteriorLongHall", 2f), ("InteriorCross", 2f),
                ("InteriorBend", 2f), ("InteriorHall", 1.5f), ("InteriorKitchen", 1.5f),
                ("InteriorStorage", 1.5f), ("InteriorBoiler", 1.5f), ("InteriorBanquet", 1f),
                ("InteriorGallery", 1f), ("InteriorStairs", 1f));
            var cap = Set("BrinebiteCapSet",
                ("InteriorDeadEnd", 1f), ("InteriorFreezer", 1f), ("InteriorCellar", 1f), ("InteriorQuarters", 1f));
            var vault = Set("BrinebiteVaultSet", ("InteriorVault", 1f));
            var stairSet = Set("BrinebiteStairSet", ("InteriorStairs", 1f));
            var corridorSet = Set("BrinebiteCorridorSet", ("InteriorCorridor", 1f));

            var archetype = ScriptableObject.CreateInstance<DungeonArchetype>();
            archetype.name = "BrinebiteArchetype";
            archetype.TileSets = new List<TileSet> { path };
            archetype.BranchCapTileSets = new List<TileSet> { cap };
            // With InsteadOf, a branch's last tile comes from the cap set rather than being added
            // after a path tile.
            archetype.BranchCapType = BranchCapType.InsteadOf;
            archetype.BranchingDepth = new IntRange(2, 3);
            archetype.BranchCount = new IntRange(0, 1);

            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = "BrinebiteDinerFlow";
            flow.Length = new IntRange(4, 4);
            flow.BranchCount = new IntRange(2, 3);
            flow.DoorwayConnectionChance = 0.5f;
            flow.Nodes = new List<GraphNode> {
                new GraphNode(flow) { NodeType = NodeType.Start, Position = 0f, Label = "Start", TileSets = new List<TileSet> { start } },
                new GraphNode(flow) { NodeType = NodeType.Goal, Position = 1f, Label = "Goal", TileSets = new List<TileSet> { vault } }
            };
            flow.Lines = new List<GraphLine> {
                new GraphLine(flow) { Position = 0f, Length = 1f, DungeonArchetypes = new List<DungeonArchetype> { archetype } }
            };

            // Vents are kept between 7 and 12 times per dungeon and the fire exit exactly once,
            // matching the group IDs Furnish gives the markers.
            flow.GlobalProps = new List<DungeonFlow.GlobalPropSettings> {
                new DungeonFlow.GlobalPropSettings { ID = VentProps, Count = new IntRange(7, 12) },
                new DungeonFlow.GlobalPropSettings { ID = FireExitProp, Count = new IntRange(1, 1) }
            };
            // A corridor and the stairs are required on the main path.
            flow.TileInjectionRules = new List<TileInjectionRule> {
                new TileInjectionRule { TileSet = corridorSet, IsRequired = true, CanAppearOnMainPath = true,
                    CanAppearOnBranchPath = false, NormalizedPathDepth = new FloatRange(0.2f, 0.8f),
                    NormalizedBranchDepth = new FloatRange(0f, 1f) },
                new TileInjectionRule { TileSet = stairSet, IsRequired = true, CanAppearOnMainPath = true,
                    CanAppearOnBranchPath = false, NormalizedPathDepth = new FloatRange(0.25f, 0.75f),
                    NormalizedBranchDepth = new FloatRange(0f, 1f) }
            };
            return flow;
        }

        /// <summary>
        /// Needs 'rooms' filled first, which Create does before calling BuildFlow. Each room gets
        /// the same weight on main and branch paths and a flat depth curve.
        /// </summary>
        private static TileSet Set(string name, params (string room, float weight)[] entries)
        {
            var set = ScriptableObject.CreateInstance<TileSet>();
            set.name = name;
            foreach (var (room, weight) in entries)
                set.TileWeights.Weights.Add(new GameObjectChance {
                    Value = rooms[room], MainPathWeight = weight, BranchPathWeight = weight,
                    DepthWeightScale = AnimationCurve.Linear(0f, 1f, 1f, 1f), TileSet = set });
            return set;
        }

        /// <summary>
        /// Every warning carries the same prefix as the info lines, and it relies on 'log' having
        /// been set by Create.
        /// </summary>
        private static void Warn(string text) => log.LogWarning("BRINEBITE interior: " + text);
    }
}
