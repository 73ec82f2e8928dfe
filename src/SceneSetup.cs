/*
 * Sets up the Brinebite scene when it loads, using a Harmony prefix on SceneManager's internal
 * scene-loaded hook that returns at once for any other scene. It first turns marker object names
 * into tags and layers and collects the Wall_ colliders. A second pass attaches entrances. Reverb
 * presets are added, and the walls are switched off until a coroutine re-enables them on landing.
 * Then a set of per-scene coroutines is started on the StartOfRound instance, which hosts every
 * coroutine here. Enable must run before any scene loads, because it sets the logger that
 * everything else writes to.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;

namespace LethalMoon
{
    internal static class SceneSetup
    {
        /// <summary>
        /// Set only by Enable and read by OnSceneLoaded and every coroutine here, so Enable has to
        /// be called first.
        /// </summary>
        private static ManualLogSource log;

        public static void Enable(ManualLogSource logger)
        {
            log = logger;
            // Priority.First puts this prefix ahead of other Harmony prefixes on the same method;
            // it returns void, so the original scene-loaded handling still runs afterwards.
            var loaded = new HarmonyMethod(typeof(SceneSetup), nameof(OnSceneLoaded)) { priority = Priority.First };
            // The target is a non-public SceneManager method found by name through AccessTools,
            // patched under its own Harmony id.
            new Harmony("com.lethalmoon.plugin.scene").Patch(
                AccessTools.Method(typeof(SceneManager), "Internal_SceneLoaded"), prefix: loaded);
        }

        static void OnSceneLoaded(Scene scene)
        {
            // Every other scene is left untouched.
            if (scene.name != BrinebiteMoon.SceneName) return;
            // Marker names become tags and layers; the Wall_ colliders are gathered on the way.
            int placed = 0, failed = 0;
            var walls = new List<Collider>();
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    // Walls are gathered whether or not the name also parses as a marker; a Wall_
                    // object without a Collider is ignored.
                    if (t.name.StartsWith("Wall_") && t.TryGetComponent(out Collider wall)) walls.Add(wall);
                    // A null tag or layer from the parse means that part is left unset.
                    if (!SceneMarker.TryParse(t.name, out string tag, out string layer)) continue;
                    bool ok = true;
                    if (layer != null)
                    {
                        // NameToLayer gives -1 for a layer name the project doesn't define, which
                        // is counted as a failure.
                        int number = LayerMask.NameToLayer(layer);
                        if (number >= 0) t.gameObject.layer = number;
                        else { ok = false; log.LogWarning($"BRINEBITE unknown layer '{layer}' on {t.name}"); }
                    }
                    if (tag != null)
                    {
                        // Assigning a tag that isn't defined throws UnityException, so it is
                        // caught and counted instead of aborting the whole scan.
                        try { t.gameObject.tag = tag; }
                        catch (UnityException) { ok = false; log.LogWarning($"BRINEBITE unknown tag '{tag}' on {t.name}"); }
                    }
                    // Each marker counts once: it fails if either its layer or its tag failed,
                    // even when the other part was applied.
                    if (ok) placed++; else failed++;
                }
            log.LogInfo($"BRINEBITE markers applied={placed} failed={failed}");

            int attached = 0;
            // A separate pass, so it runs only after every marker's tag and layer has been set.
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (EntranceSetup.TryAttach(t)) attached++;
            log.LogInfo($"BRINEBITE entrances attached={attached}");

            AddReverbPresets(scene);

            // The edge walls stay off until the ship has landed, and go off again as it leaves.
            foreach (Collider wall in walls) wall.enabled = false;
            // Without a StartOfRound instance nothing re-enables the walls, so they stay off for
            // this scene.
            if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(GuardEdges(walls));
            FishHooks.NewLanding();

            // The four diner-side coroutines start only when BrinebiteMoon.DinerFlow is set.
            if (StartOfRound.Instance != null && BrinebiteMoon.DinerFlow != null)
                StartOfRound.Instance.StartCoroutine(InteriorLook.Run(scene, BrinebiteMoon.DinerFlow, log));
            if (StartOfRound.Instance != null && BrinebiteMoon.DinerFlow != null)
                StartOfRound.Instance.StartCoroutine(VaultAlarm.Run(scene, log));
            if (StartOfRound.Instance != null && BrinebiteMoon.DinerFlow != null)
                StartOfRound.Instance.StartCoroutine(TideRun.Run(scene, log));
            if (StartOfRound.Instance != null && BrinebiteMoon.DinerFlow != null)
                StartOfRound.Instance.StartCoroutine(DinerRooms.Run(scene, log));

            // These coroutines are hosted on StartOfRound, so they stop if that object is
            // destroyed or deactivated.
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.StartCoroutine(LunarEclipse.Run(scene));
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.StartCoroutine(NightCurrentRun.Run(scene, log));
            if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(MoonClock.Run(scene));
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.StartCoroutine(Surroundings.Run(scene, log));
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.StartCoroutine(OutdoorGuests.Run(scene, log));
            if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(RunSky(scene));

            // One FishHooks coroutine per FishHook_ object, inactive ones included because of the
            // true passed to GetComponentsInChildren.
            if (StartOfRound.Instance != null)
                foreach (GameObject root in scene.GetRootGameObjects())
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                        if (t.name.StartsWith("FishHook_"))
                            StartOfRound.Instance.StartCoroutine(FishHooks.Run(t, log));
        }

        // Sixteen empty reverb presets, so every preset index the game asks for exists.
        static void AddReverbPresets(Scene scene)
        {
            // A new GameObject lands in the active scene, so it is moved into this scene to unload
            // along with it.
            var holder = new GameObject("BrinebiteReverbPresets");
            SceneManager.MoveGameObjectToScene(holder, scene);
            AudioReverbTrigger[] triggers = new AudioReverbTrigger[16];
            for (int i = 0; i < triggers.Length; i++)
            {
                triggers[i] = new GameObject($"Preset_{i}").AddComponent<AudioReverbTrigger>();
                triggers[i].transform.SetParent(holder.transform);
                // Each preset is given an empty, non-null change list.
                triggers[i].audioChanges = new switchToAudio[0];
            }
            // The array index is the preset index: Preset_i sits at slot i.
            holder.AddComponent<AudioReverbPresets>().audioPresets = triggers;
        }

        /// <summary>
        /// Finds the domes and the sun by exact name, and if names repeat the last match wins.
        /// Without a night dome it ends at once; otherwise it polls every half second.
        /// </summary>
        static IEnumerator RunSky(Scene scene)
        {
            Renderer night = null, day = null;
            Light sun = null;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (r.name == "SkyDome_Night") night = r;
                    else if (r.name == "SkyDome_Day") day = r;
                foreach (Light l in root.GetComponentsInChildren<Light>(true))
                    if (l.name == "Sun") sun = l;
            }
            if (night == null) yield break;
            // Renderer.material returns the renderer's own material instance, so the colour edits
            // below don't touch the shared asset.
            Material skyMaterial = night.material;

            // During an eclipse both domes and the sun take the eclipse's tint.
            Color tint = LunarEclipse.Active ? LunarEclipse.Tint : Color.white;
            // The tint is multiplied into each dome's current emissive colour once, when the
            // coroutine starts.
            if (LunarEclipse.Active) foreach (Renderer r in new[] { day, night })
                    if (r != null) r.material.SetColor("_EmissiveColor",
                        r.material.GetColor("_EmissiveColor") * tint);

            // Captured once, so the dimming below always scales the original tinted colour instead
            // of compounding.
            Color daylight = (sun != null ? sun.color : Color.white) * tint;
            // Starting at -1 forces the first pass to apply, since darkness is never below 0.
            float shown = -1f;
            // The loop ends once the night dome is destroyed, because a destroyed Unity object
            // compares equal to null.
            while (night != null)
            {
                float darkness = TimeOfDay.Instance != null
                    ? SkyCycle.NightAmount(TimeOfDay.Instance.normalizedTimeOfDay) : 0f;
                // Updates only after a change of more than 0.005. For example, at time 0.66
                // darkness is (0.66-0.62)/0.08 = 0.5, and the sun becomes daylight times Lerp(1,
                // 0.3, 0.5) = 0.65.
                if (Mathf.Abs(darkness - shown) > 0.005f)
                {
                    shown = darkness;
                    // The darkness rides in the alpha channel; the RGB stays black.
                    skyMaterial.SetColor("_UnlitColor", new Color(0f, 0f, 0f, darkness));
                    if (sun != null) sun.color = daylight * Mathf.Lerp(1f, 0.3f, darkness);
                    log.LogInfo($"BRINEBITE sky night={darkness:F2}");
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Checks once per frame, first for landing and then for the ship leaving; if the ship
        /// never lands, the walls never come on.
        /// </summary>
        static IEnumerator GuardEdges(List<Collider> walls)
        {
            var start = StartOfRound.Instance;
            while (!start.shipHasLanded) yield return null;
            SetWalls(walls, true);
            while (!start.shipIsLeaving) yield return null;
            SetWalls(walls, false);
        }

        static void SetWalls(List<Collider> walls, bool enabled)
        {
            // Destroyed colliders are skipped, but the logged count still includes them.
            foreach (Collider wall in walls) if (wall != null) wall.enabled = enabled;
            log.LogInfo($"BRINEBITE walls enabled={enabled} count={walls.Count}");
        }
    }
}
