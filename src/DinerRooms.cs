/*
 * Relights the generated dungeon's rooms from the map seed once generation is done, then enlarges
 * the doors found in the scene, keeping counts of both for others to read. Run is a coroutine. It
 * first polls for a finished dungeon and a vault, then lights or dims each tile, and then spends
 * up to a minute growing doors, including ones that appear later.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalMoon;

// One quarter of the generated locations are lit and warm, the rest sit dim.
internal static class DinerRooms
{
    const float LitIntensity = 4000f;
    const float DimIntensity = 1200f;

    static readonly Color LitColor = new(1f, 0.92f, 0.78f);

    public static int LitCount { get; private set; }
    public static int DoorCount { get; private set; }

    public static IEnumerator Run(Scene scene, ManualLogSource log)
    {
        DoorCount = LitCount = 0;
        StartOfRound start = StartOfRound.Instance;
        Transform vault = null;
        // Polls every half second. VaultAlarm.FindVault is only tried after generation finishes,
        // and an unloaded scene or a leaving ship ends the wait with vault still null.
        while (scene.isLoaded && !start.shipIsLeaving
            && (!RoundManager.Instance.dungeonCompletedGenerating || (vault = VaultAlarm.FindVault()) == null))
            yield return new WaitForSeconds(0.5f);

        if (vault == null)
            yield break;

        var tiles = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles.Where(t => t != null).ToList();
        bool[] litRooms = DinerRules.LitRooms(start.randomMapSeed, tiles.Count);
        for (int i = 0; i < tiles.Count; i++)
        {
            // The vault tile stays dim even when its seed flag is set, so LitCount can end up
            // lower than the number of flags drawn.
            bool lit = litRooms[i] && tiles[i].transform != vault;
            // Lights on inactive children are included, so they already have the new intensity
            // when they are switched on.
            foreach (Light light in tiles[i].GetComponentsInChildren<Light>(true))
            {
                if (!lit)
                    light.intensity = DimIntensity;
            }

            if (!lit)
                continue;

            foreach (Light light in tiles[i].GetComponentsInChildren<Light>(true))
            {
                light.intensity = LitIntensity;
                light.color = LitColor;
            }

            LitCount++;
        }
        log.LogInfo($"BRINEBITE rooms: lit {LitCount} of {tiles.Count}");

        // The same grown doors go to doors spawned mid-run, so only handled ones are skipped.
        var done = new System.Collections.Generic.HashSet<NetworkObject>();
        // Runs about sixty one-second passes. The set's Add returns false for an object already
        // grown, so no door is scaled twice.
        for (float waited = 0; waited < 60 && scene.isLoaded && !start.shipIsLeaving; waited += 1f)
        {
            foreach (DoorLock door in Object.FindObjectsOfType<DoorLock>())
            {
                NetworkObject network = door.GetComponentInParent<NetworkObject>();
                if (network == null || !done.Add(network))
                    continue;
                Grow(network.transform);
            }
            if (done.Count != DoorCount)
            {
                DoorCount = done.Count;
                log.LogInfo($"BRINEBITE rooms: doors {DoorCount}, locked {Object.FindObjectsOfType<DoorLock>().Count(d => d.isLocked)}");
            }
            yield return new WaitForSeconds(1f);
        }
    }

    // Scaled about the ground, so the frame keeps resting on it.
    static void Grow(Transform door)
    {
        // Example: with the pivot 1 above the foot, scaling by 1.2 puts the foot 0.2 lower, and
        // the offset then lifts the door back by 0.2.
        Vector3 before = Foot(door);
        door.localScale *= DinerRules.DoorScale;
        door.position += before - Foot(door);
    }

    static Vector3 Foot(Transform door)
    {
        // Uses the bottom centre of the combined renderer bounds; a door with no renderers falls
        // back to its pivot.
        Renderer[] renderers = door.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return door.position;
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer r in renderers)
            bounds.Encapsulate(r.bounds);
        return new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
    }
}
