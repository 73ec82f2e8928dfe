/*
 * Floods the interior on tide days. After landing, it waits for the dungeon to generate and checks
 * the map seed, unless Force is set. It then measures the lowest tile floor and the entrance
 * height, and builds a flat water sheet and a QuicksandTrigger box, both hidden at first. Each
 * frame it raises or lowers the sheet and box by TideSchedule.Level, warns once with a tip and a
 * horn, and through LetOut and Wade releases and slows the local player by hand. When the ship
 * leaves, the water is moved away, the player is released and both objects are destroyed. Bottom,
 * EntranceFloor and Surface are shared between the loop and LetOut.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalMoon
{
    // The tide. On a tide day the water starts at the lowest floor and rises to just past
    // the entrance's knee, a quicksand trigger decides who's under it, and a horn and the
    // TIDE WARNING tip are the fair notice.
    internal static class TideRun
    {
        /// <summary>
        /// The crest is EntranceFloor + 0.8.
        /// </summary>
        const float KneeDeep = 0.8f;  // metres over the entrance floor at the crest
        /// <summary>
        /// Stair and gallery tiles reach this far below their origin.
        /// </summary>
        const float StairDrop = 6f;
        /// <summary>
        /// Used both as the trigger's movementHinderance and as the multiplier Wade applies to
        /// hinderedMultiplier.
        /// </summary>
        const float Hinder = 1.6f;

        // Whether the hinder is applied, so it is never applied twice nor taken off twice.
        static bool slowed;

        // The water's material and test overrides.
        internal static Material WaterMaterial;
        /// <summary>
        /// Force makes any day a tide day; TimeOverride, when set, replaces the day's normalized
        /// time.
        /// </summary>
        internal static bool Force;
        internal static float? TimeOverride;
        /// <summary>
        /// Set by Run; Surface is also read by LetOut to decide whether a player is still below the
        /// water.
        /// </summary>
        internal static float Bottom { get; private set; }
        internal static float EntranceFloor { get; private set; }
        internal static float Surface { get; private set; }

        /// <summary>
        /// Adds one hinder count and multiplies by Hinder only while the local player is alive and
        /// underwater in this box and no other source hinders them; otherwise it takes its own
        /// share back off.
        /// </summary>
        static void Wade(BoxCollider box)
        {
            PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (local == null) return;
            bool inTide = box != null && box.gameObject.activeSelf && local.isUnderwater
                && local.underwaterCollider == box && !local.isPlayerDead;
            // Removes this code's own count. If a trap also hinders the player, the count is 2,
            // others is 1, and the tide's slowing is withdrawn.
            int others = local.isMovementHindered - (slowed ? 1 : 0);
            bool wanted = inTide && !(others > 0);
            if (wanted == slowed) return;
            slowed = wanted;
            // Max keeps the hinder count from going negative.
            local.isMovementHindered = Mathf.Max(0, local.isMovementHindered + (wanted ? 1 : -1));
            // For example, 1 becomes 1.6 and goes back to 1, never divided below 1.
            local.hinderedMultiplier = wanted ? local.hinderedMultiplier * Hinder
                : Mathf.Max(1f, local.hinderedMultiplier / Hinder);
        }

        // The quicksand releases a player on trigger exit, which doesn't come once the water
        // has moved away or been switched off under them; this runs that release by hand.
        static void LetOut(QuicksandTrigger trigger, BoxCollider box, bool present)
        {
            // Only the local player is handled here.
            PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            if (local == null || !local.isUnderwater) return;
            bool inWater = local.underwaterCollider == null || local.underwaterCollider == box;
            if (!inWater) return;
            // A player still inside the present water and at or below the surface is left alone.
            if (present && local.transform.position.y <= Surface) return;
            // Runs the trigger's private OnTriggerExit through reflection, then its public OnExit,
            // then clears the underwater flags directly.
            AccessTools.Method(typeof(QuicksandTrigger), "OnTriggerExit").Invoke(trigger, new object[] { local.thisController });
            trigger.OnExit(local.thisController);
            local.isUnderwater = false;
            local.underwaterCollider = null;
        }

        /// <summary>
        /// Waits frame by frame for landing, then polls every half second until DunGen reports a
        /// current dungeon.
        /// </summary>
        public static IEnumerator Run(Scene scene, ManualLogSource log)
        {
            var start = StartOfRound.Instance;
            while (scene.isLoaded && !start.shipHasLanded) yield return null;
            Dungeon dungeon = null;
            while (scene.isLoaded && dungeon == null)
            {
                RuntimeDungeon runtime = RoundManager.Instance == null ? null : RoundManager.Instance.dungeonGenerator;
                dungeon = runtime?.Generator?.CurrentDungeon;
                yield return new WaitForSeconds(0.5f);
            }
            if (!scene.isLoaded) yield break;
            // The answer depends only on randomMapSeed, so the same seed always gives the same
            // outcome.
            if (!Force && !TideSchedule.IsTideDay(start.randomMapSeed))
            {
                log.LogInfo("BRINEBITE tide: a dry day");
                yield break;
            }
            // Without an InteriorStart tile there is no tide that day.
            Tile entrance = dungeon.AllTiles.FirstOrDefault(t => t.name.StartsWith("InteriorStart"));
            if (entrance == null) yield break;
            EntranceFloor = entrance.transform.position.y;
            // The lowest floor of all tiles; stair and gallery tiles reach StairDrop below their origin.
            Bottom = dungeon.AllTiles.Min(t => t.transform.position.y
                - (t.name.StartsWith("InteriorStairs") || t.name.StartsWith("InteriorGallery") ? StairDrop : 0f));
            // For example, EntranceFloor 10 puts the crest at 10.8; with a stair tile at y 4,
            // Bottom is -2.
            float highest = EntranceFloor + KneeDeep;
            log.LogInfo($"BRINEBITE tide: coming today, lowest floor {Bottom - EntranceFloor:F0} m under the entrance");

            // A flat sheet shows the surface; the trigger box under it is the water itself.
            GameObject sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sheet.name = "TideSurface";
            // The quad's own collider is removed, so the sheet is only visual.
            Object.Destroy(sheet.GetComponent<Collider>());
            SceneManager.MoveGameObjectToScene(sheet, scene);
            // Lies the quad flat as a 700 by 700 m sheet.
            sheet.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            sheet.transform.localScale = new Vector3(700f, 700f, 1f);
            if (WaterMaterial != null) sheet.GetComponent<Renderer>().sharedMaterial = WaterMaterial;
            GameObject water = new GameObject("TideWater") { layer = LayerMask.NameToLayer("Triggers") };
            SceneManager.MoveGameObjectToScene(water, scene);
            var box = water.AddComponent<BoxCollider>();
            box.isTrigger = true;
            QuicksandTrigger trigger = water.AddComponent<QuicksandTrigger>();
            trigger.isWater = true;
            trigger.isInsideWater = true;
            trigger.movementHinderance = Hinder;
            trigger.sinkingSpeedMultiplier = 0f;
            trigger.audioClipIndex = 0;
            // Both stay hidden until the level first rises above 0.
            sheet.SetActive(false);
            water.SetActive(false);

            // A 2D source for the horn, heard the same everywhere.
            AudioSource horn = new GameObject("TideHorn").AddComponent<AudioSource>();
            SceneManager.MoveGameObjectToScene(horn.gameObject, scene);
            horn.spatialBlend = 0f;
            bool warned = false, wet = false;
            // The water is centred horizontally on the entrance tile.
            Vector3 centre = entrance.transform.position;
            while (scene.isLoaded && !start.shipIsLeaving)
            {
                TimeOfDay day = TimeOfDay.Instance;
                float time = TimeOverride ?? day.normalizedTimeOfDay;
                // The real length of the day in seconds; the 0.01 floor avoids dividing by zero.
                float daySeconds = day.totalTime / Mathf.Max(0.01f, day.globalTimeSpeedMultiplier);
                // The warning fires only once per day.
                if (!warned && TideSchedule.Warning(time, daySeconds))
                {
                    warned = true;
                    HUDManager.Instance.DisplayTip("TIDE WARNING", "Water is rising from the lowest floor!", true);
                    horn.PlayOneShot(Synth.Horn(), 0.7f);
                    log.LogInfo("BRINEBITE tide: warning");
                }
                float level = TideSchedule.Level(time, daySeconds);
                // With Bottom -2, crest 10.8 and level 0.5, Surface is 4.4.
                Surface = Mathf.Lerp(Bottom, highest, level);
                if (level > 0f)
                {
                    if (!wet)
                    {
                        wet = true;
                        sheet.SetActive(true);
                        water.SetActive(true);
                        log.LogInfo("BRINEBITE tide: rising");
                    }
                    sheet.transform.position = new Vector3(centre.x, Surface, centre.z);
                    // The box spans from 1 m below Bottom up to Surface: with Bottom -2 and
                    // Surface 4.4, it is 7.4 m tall and centred at 0.7.
                    water.transform.position = new Vector3(centre.x, (Bottom - 1f + Surface) / 2f, centre.z);
                    box.size = new Vector3(700f, Surface - Bottom + 1f, 700f);
                }
                else if (wet)
                {
                    wet = false;
                    // The water is dropped 200 m first and switched off only after a second, so
                    // the player ends up outside it before it disappears.
                    water.transform.position = new Vector3(centre.x, Bottom - 200f, centre.z);
                    sheet.SetActive(false);
                    yield return new WaitForSeconds(1f); // let the quicksand's physics frame lapse
                    water.SetActive(false);
                    LetOut(trigger, box, false);
                    Wade(box);
                    log.LogInfo("BRINEBITE tide: gone");
                }

                // Runs every frame, releasing anyone who is now above the surface.
                LetOut(trigger, box, level > 0f);
                Wade(box);
                yield return null;
            }
            // The same teardown as a drain, with null checks in case the scene has already
            // destroyed these objects.
            if (water != null) water.transform.position = new Vector3(centre.x, Bottom - 200f, centre.z);
            yield return new WaitForSeconds(1f);
            if (trigger != null) LetOut(trigger, box, false);
            // Wade with null counts as out of the water, so any slowing applied by the tide is
            // removed.
            Wade(null);
            if (water != null) Object.Destroy(water);
            if (sheet != null) Object.Destroy(sheet);
        }
    }
}
