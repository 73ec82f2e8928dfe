using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalMoon;

// Lifting scrap in the vault sounds the siren once a landing and, on the host, lets enemies in.
internal static class VaultAlarm
{
    const int Enemies = 2;
    const float Reach = 9f;

    /// <summary>
    /// The current dungeon's vault tile; null while there is no dungeon or no vault.
    /// </summary>
    public static Transform FindVault()
    {
        var dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        var vault = dungeon?.AllTiles.FirstOrDefault(t => t != null && t.name.StartsWith("InteriorVault"));
        return vault == null ? null : vault.transform;
    }

    /// <summary>
    /// Polls every half second until generation is done and the vault exists, as DinerRooms does,
    /// then watches the vault's scrap until the scene unloads or the ship leaves.
    /// </summary>
    public static IEnumerator Run(Scene scene, ManualLogSource log)
    {
        StartOfRound start = StartOfRound.Instance;
        Transform vault = null;
        while (scene.isLoaded && !start.shipIsLeaving
            && (!RoundManager.Instance.dungeonCompletedGenerating || (vault = FindVault()) == null))
            yield return new WaitForSeconds(0.5f);

        // A null vault here means the wait ended on unload or departure.
        if (vault == null)
            yield break;

        while (scene.isLoaded && !start.shipIsLeaving && vault != null)
        {
            // The distance is taken in the vault's local space, so a scaled tile scales the reach.
            bool lifted = Object.FindObjectsOfType<GrabbableObject>().Any(g => g.isHeld && g.isInFactory
                && g.itemProperties != null && g.itemProperties.isScrap
                && vault.InverseTransformPoint(g.transform.position).magnitude < Reach);
            if (lifted)
            {
                Sound(scene, vault);
                log.LogInfo("BRINEBITE vault: alarm");
                if (RoundManager.Instance.IsServer)
                    Summon(vault, start.currentLevel, log);
                yield break;
            }
            yield return new WaitForSeconds(0.2f);
        }
    }

    static void Sound(Scene scene, Transform vault)
    {
        GameObject go = new("BrinebiteVaultSiren");
        // Owned by the scene, so it unloads with the moon.
        SceneManager.MoveGameObjectToScene(go, scene);
        go.transform.position = vault.position;
        AudioSource siren = go.AddComponent<AudioSource>();
        siren.clip = Synth.Siren();
        siren.spatialBlend = 1f;
        siren.Play();
    }

    // Enemies come out at the vault's AI nodes, or at the vault itself where it has none.
    static void Summon(Transform vault, SelectableLevel level, ManualLogSource log)
    {
        var nodes = vault.GetComponentsInChildren<Transform>().Where(t => t.CompareTag("AINode")).ToArray();
        var inside = level.Enemies.Where(e => e.enemyType != null).ToList();
        if (inside.Count == 0)
        {
            log.LogWarning("BRINEBITE vault: no inside enemies to send");
            return;
        }
        for (int i = 0; i < Enemies; i++)
        {
            Vector3 at = nodes.Length == 0 ? vault.position : nodes[i % nodes.Length].position;
            EnemyType type = inside[Random.Range(0, inside.Count)].enemyType;
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, type);
        }
    }
}
