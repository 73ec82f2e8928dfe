using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalMoon
{
    // Scan nodes for the moon's surroundings: the main entrance and the ship. A
    // ScanNodeProperties is the whole job of showing one on the dashboard; each needs its
    // range to hold across the site. The doors also borrow a hover icon from the game.
    internal static class Surroundings
    {
        public static IEnumerator Run(Scene scene, ManualLogSource log)
        {
            yield return null; // let the scene's Start finish first
            // The scene may have unloaded during that frame.
            if (!scene.isLoaded) yield break;
            EntranceTeleport[] doors = scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<EntranceTeleport>(true)).ToArray();
            // Only the door with entranceId 0 gets the "Main entrance" marker; with none, no
            // marker is placed.
            EntranceTeleport exit = doors.FirstOrDefault(d => d.entranceId == 0);
            if (exit != null) ScanNode(scene, "Main entrance", exit.transform.position + Vector3.up * 0.5f);

            // A fixed world position, not tied to the ship object.
            ScanNode(scene, "Ship", new Vector3(2.76f, 4.5f, -13.86f));

            // Any trigger that isn't a door lends its icon, a hand if there is one.
            InteractTrigger[] triggers = Resources.FindObjectsOfTypeAll<InteractTrigger>();
            // Sorting on the bool puts hand icons first, and among equals the first found wins.
            // FindObjectsOfTypeAll also returns inactive objects.
            InteractTrigger sign = triggers.Where(t => t.hoverIcon != null
                    && t.GetComponent<EntranceTeleport>() == null)
                .OrderByDescending(t => t.hoverIcon.name.ToLowerInvariant().Contains("hand")).FirstOrDefault();
            if (sign == null)
            {
                log.LogWarning("BRINEBITE doors: no hover icon to borrow");
                yield break;
            }
            foreach (EntranceTeleport door in doors)
            {
                InteractTrigger trigger = door.GetComponent<InteractTrigger>();
                trigger.hoverIcon = sign.hoverIcon;
                // Without a disabled icon, the normal icon is shown in both states.
                trigger.disabledHoverIcon = sign.disabledHoverIcon != null ? sign.disabledHoverIcon : sign.hoverIcon;
            }
            log.LogInfo($"BRINEBITE doors: icon '{sign.hoverIcon.name}' on {doors.Length} doors, scan markers placed");
        }

        static void ScanNode(Scene scene, string title, Vector3 at)
        {
            // Every marker is a 2 m box on the ScanNode layer, shown from 6 m out to 500 m without
            // line of sight.
            var node = new GameObject("ScanNode_" + title) { layer = LayerMask.NameToLayer("ScanNode") };
            SceneManager.MoveGameObjectToScene(node, scene);
            node.transform.position = at;
            node.AddComponent<BoxCollider>().size = Vector3.one * 2f;
            var props = node.AddComponent<ScanNodeProperties>();
            props.headerText = title;
            props.subText = string.Empty;
            props.maxRange = 500;
            props.minRange = 6;
            props.requiresLineOfSight = false;
            props.creatureScanID = -1;
            props.nodeType = 0;
        }
    }
}
