/*
 * Once the ship has landed and 5 more seconds have passed, the host spawns old birds, beehives and
 * locust swarms. It keeps outside AI nodes more than 45 units from a fixed ship point on the XZ
 * plane, in shuffled order. Spawn walks that list and skips any node within 25 units of one
 * already used. The used list is shared by all three calls, so different kinds also stay apart,
 * and a later kind can get fewer than it asks for.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalMoon;

// Once the ship has landed, the host places old birds, beehives and locust
// swarms on outside AI nodes away from the ship and apart from each other.
internal static class OutdoorGuests
{
    private const int Beehives = 4;
    private const int LocustsAtLeast = 3;
    /// <summary>
    /// Inclusive because UnityEngine.Random.Range with ints excludes its upper bound, hence the +1
    /// where it is used.
    /// </summary>
    private const int LocustsAtMost = 6;          // inclusive
    private const float AwayFromShip = 45f;
    private const float Apart = 25f;

    public static IEnumerator Run(Scene scene, ManualLogSource log)
    {
        var start = StartOfRound.Instance;
        while (scene.isLoaded && !start.shipHasLanded) yield return null;
        yield return new WaitForSeconds(5f);
        // Stops if the scene unloaded during the wait, the ship is leaving, or this is not the
        // server.
        if (!scene.isLoaded || start.shipIsLeaving || !RoundManager.Instance.IsServer) yield break;
        var types = Resources.FindObjectsOfTypeAll<EnemyType>();
        var ship = new Vector3(2.76f, 0f, -13.86f);
        // Sorting on a random key shuffles the spots, so each round uses different nodes.
        var open = GameObject.FindGameObjectsWithTag("OutsideAINode")
            .Select(n => n.transform.position)
            .Where(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(ship.x, ship.z)) > AwayFromShip)
            .OrderBy(_ => UnityEngine.Random.value).ToList();
        var taken = new System.Collections.Generic.List<Vector3>();
        int Spawn(string name, int count)
        {
            var type = types.FirstOrDefault(t => t.enemyName == name && t.enemyPrefab != null);
            // Logs the enemy names that do exist, then spawns none of this kind.
            if (type == null) { log.LogWarning($"BRINEBITE guests: no enemy called '{name}' ({string.Join(", ", types.Select(t => t.enemyName).Distinct())})"); return 0; }
            var made = 0;
            foreach (var spot in open)
            {
                if (made >= count) break;
                if (taken.Any(t => Vector3.Distance(t, spot) < Apart)) continue;
                // The nest seed is the map seed plus the count made so far, so each nest gets its
                // own seed.
                if (type.requireNestObjectsToSpawn) RoundManager.Instance.SpawnNestObjectForOutsideEnemy(type, new System.Random(start.randomMapSeed + made));
                RoundManager.Instance.SpawnEnemyGameObject(spot, UnityEngine.Random.Range(0f, 360f), -1, type);
                taken.Add(spot);
                made++;
            }
            return made;
        }
        var birds = Spawn("RadMech", DinerRules.OldBirds(LunarEclipse.Active));
        var hives = Spawn("Red Locust Bees", Beehives);
        // With 3 and 6 this draws 3, 4, 5 or 6 swarms.
        var swarm = Spawn("Docile Locust Bees", UnityEngine.Random.Range(LocustsAtLeast, LocustsAtMost + 1));
        log.LogInfo($"BRINEBITE guests: oldBirds={birds} beehives={hives} locustSwarms={swarm}");
    }
}
