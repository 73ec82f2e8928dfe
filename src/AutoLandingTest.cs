/*
 * Drives an unattended host-and-land run through Harmony postfixes on three Unity Start methods.
 * The launch screen picks LAN, the menu hosts on a fixed save slot, and the round start begins a
 * coroutine chain on StartOfRound. Run plays Round twice; each Round routes the ship, waits for
 * the landing, walks the player through entrances and checks, then pulls the lever to leave. The
 * logger, flag path, plugin folder and gate are static fields set in Enable and read by every
 * later step, so Enable has to run before any patched Start fires.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMoon
{
    // Hosts a game, routes the ship to the moon, lands and takes off again on two nights, logging where the
    // ship and the player sit so that a bad landing or a player left behind is visible.
    //
    // It only runs when a file named autotest.flag sits next to the plugin, and it deletes the flag once a
    // round has started, so the test runs a single time.
    internal static class AutoLandingTest
    {
        /// <summary>
        /// Assigned only when the flag exists, so it stays null on runs where nothing is patched.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Set before the existence check. The coroutines read the file again after their waits
        /// because Round deletes it once a round has begun.
        /// </summary>
        private static string flagPath;
        /// <summary>
        /// Its TryStart receives the current save file name and decides whether this round starts
        /// the test.
        /// </summary>
        private static AutoTestGate gate;
        /// <summary>
        /// The plugin folder, where every screenshot is written.
        /// </summary>
        private static string folder;

        /// <summary>
        /// Without the flag it returns before patching anything, so none of the hooks below exist
        /// and the game runs as usual.
        /// </summary>
        public static void Enable(string pluginFolder, ManualLogSource logger)
        {
            folder = pluginFolder;
            flagPath = Path.Combine(pluginFolder, "autotest.flag");
            if (!File.Exists(flagPath))
            {
                return;
            }

            gate = new AutoTestGate(true);
            log = logger;
            var harmony = new Harmony("com.lethalmoon.plugin.autotest");
            // All three patches are postfixes on Start, so each hook runs once its object has
            // finished its own start-up.
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), postfix: new HarmonyMethod(typeof(AutoLandingTest), nameof(OnStartOfRoundStart)));
            harmony.Patch(AccessTools.Method(typeof(PreInitSceneScript), "Start"), postfix: new HarmonyMethod(typeof(AutoLandingTest), nameof(OnLaunchScreen)));
            harmony.Patch(AccessTools.Method(typeof(MenuManager), "Start"), postfix: new HarmonyMethod(typeof(AutoLandingTest), nameof(OnMenu)));
            log.LogWarning("AUTOTEST armed");
        }

        // The launch screen waits for a choice, so the LAN entry is picked once the screen is up.
        private static void OnLaunchScreen(PreInitSceneScript __instance)
        {
            // The coroutine belongs to the screen object, so Unity stops it if that object is
            // destroyed before the wait ends.
            __instance.StartCoroutine(ChooseLan(__instance));
        }

        private static IEnumerator ChooseLan(PreInitSceneScript screen)
        {
            yield return new WaitForSeconds(5f);
            // Checked after the wait so that, once a round has deleted the flag, the launch screen
            // is left to the user.
            if (!File.Exists(flagPath))
            {
                yield break;
            }
            log.LogInfo("AUTOTEST choosing LAN");
            screen.ChooseLaunchOption(false);
        }

        private static void OnMenu(MenuManager __instance)
        {
            __instance.StartCoroutine(Host(__instance));
        }

        /// <summary>
        /// Clicks Host, switches to local hosting, writes the save slot directly, and confirms only
        /// after checking a second later that the name still holds.
        /// </summary>
        private static IEnumerator Host(MenuManager menu)
        {
            yield return new WaitForSeconds(8f);
            // Stands down if the flag is gone or if the host settings screen or network manager is
            // absent, so a menu that is not ready is never clicked.
            if (!File.Exists(flagPath) || menu.HostSettingsScreen == null || GameNetworkManager.Instance == null)
            {
                yield break;
            }

            menu.ClickHostButton();
            yield return new WaitForSeconds(2f);
            menu.LAN_HostSetLocal();
            GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile3";
            GameNetworkManager.Instance.saveFileNum = 2;
            yield return new WaitForSeconds(1f);
            // If something changed the save name during the wait, it aborts instead of hosting on
            // another save.
            if (GameNetworkManager.Instance.currentSaveFileName != "LCSaveFile3")
            {
                log.LogError("AUTOTEST fail: save file 3 not selected");
                yield break;
            }

            log.LogInfo("AUTOTEST hosting on save file 3");
            menu.ConfirmHostButton();
        }

        /// <summary>
        /// Runs each time StartOfRound starts, but the coroutine chain only begins when the gate
        /// accepts the current save.
        /// </summary>
        private static void OnStartOfRoundStart()
        {
            // The name is null when the network manager is missing; the warning below then shows
            // an empty save.
            var save = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.currentSaveFileName;
            if (gate.TryStart(save))
            {
                // The chain runs on StartOfRound's instance, so it lives exactly as long as that
                // object.
                StartOfRound.Instance.StartCoroutine(Run());
                return;
            }
            log.LogWarning("AUTOTEST standing down (save=" + save + ")");
        }

        private static IEnumerator Run()
        {
            // The tide and the eclipse are tried on different nights.
            yield return Round(1);
            // Round 1 can stop early on a failure, leaving the ship out of orbit. Round 2 is then
            // skipped, and Application.Quit is never reached.
            if (!StartOfRound.Instance.inShipPhase)
            {
                yield break;
            }
            yield return new WaitForSeconds(40f);
            yield return Round(2);
            // Only the eclipse force is cleared here; everything else a round set stays as it was.
            LunarEclipse.Force = null;
            log.LogInfo("AUTOTEST finished");
            Application.Quit();
        }

        /// <summary>
        /// One full night: route to the moon, land, step out, use both entrances, run the round's
        /// checks, return to the ship and take off. Any failure before landing ends the round with
        /// yield break.
        /// </summary>
        private static IEnumerator Round(int number)
        {
            log.LogInfo("AUTOTEST round " + number);
            yield return new WaitForSeconds(20f);
            var start = StartOfRound.Instance;
            // Routing and pulling the lever need the server. A client logs a warning and leaves
            // the flag in place.
            if (!start.IsServer)
            {
                log.LogWarning("AUTOTEST skipped: not the host");
                yield break;
            }
            // Deleted only after the host check, so later sessions are not armed, and ChooseLan
            // and Host stand down in this one.
            File.Delete(flagPath);
            // Round 1 forces the tide and not the eclipse; round 2 does the reverse.
            TideRun.Force = number == 1;
            LunarEclipse.Force = number == 2;
            LunarEclipse.Decide();
            // Keeps the local player alive while the test moves them about. CheckHook turns this
            // on for its fall and then back off.
            start.allowLocalPlayerDeath = false;

            // Null if no level has the moon's scene name; that case and a missing terminal end the
            // round.
            var level = start.levels.FirstOrDefault((l) => l.sceneName == BrinebiteMoon.SceneName);
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (level == null || terminal == null)
            {
                log.LogError("AUTOTEST fail: level or terminal missing");
                yield break;
            }

            log.LogInfo("AUTOTEST routing to " + level.PlanetName + " id=" + level.levelID);
            // Sends the level id together with the terminal's current credit total.
            start.ChangeLevelServerRpc(level.levelID, terminal.groupCredits);

            // A 20-second pause before the lever is looked up and pulled.
            yield return new WaitForSeconds(20f);
            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            log.LogInfo("AUTOTEST pulling lever, current=" + start.currentLevel.PlanetName);
            lever.LeverAnimation();
            lever.PullLever();

            var player = GameNetworkManager.Instance.localPlayerController;
            var waited = 0;
            // Polls once a second for at most 180 polls. For example, a landing seen at the 37th
            // poll leaves waited at 37 and ends the loop early.
            while (waited < 180 && !start.shipHasLanded)
            {
                yield return new WaitForSeconds(1f);
                log.LogInfo(string.Format("AUTOTEST descent ship={0:F1} player={1:F1} dead={2}", start.elevatorTransform.position,
                    player.transform.position, player.isPlayerDead));
                // A death during descent ends the round at once, before the landed check.
                if (player.isPlayerDead)
                {
                    log.LogError("AUTOTEST fail: player died during landing");
                    yield break;
                }
                waited++;
            }
            // The loop also ends at 180 polls, so this tells a timeout apart from a landing.
            if (!start.shipHasLanded)
            {
                log.LogError("AUTOTEST fail: ship did not land within 180s");
                yield break;
            }

            // Ten seconds let the ship settle before the final positions are logged.
            yield return new WaitForSeconds(10f);
            log.LogInfo(string.Format("AUTOTEST landed ship={0:F2} player={1:F2} dead={2}", start.elevatorTransform.position,
                player.transform.position, player.isPlayerDead));
            LogInterior();

            //take the player outside the ship and check that they stand on the ground
            float day = TimeOfDay.Instance.normalizedTimeOfDay;
            var outside = new Vector3(-14f, 1.5f, -14.4f);
            // Both flags are cleared before the teleport so they match a player standing outside
            // the ship.
            player.isInHangarShipRoom = false;
            player.isInElevator = false;
            player.TeleportPlayer(outside, false, 0f, false, true);
            // Six seconds of physics before isGrounded is read; the screenshot name carries the
            // round, as in shot_outside_1.png.
            yield return new WaitForSeconds(6f);
            log.LogInfo(string.Format("AUTOTEST outside player={0:F2} grounded={1} dead={2}", player.transform.position, player.thisController.isGrounded, player.isPlayerDead));
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "shot_outside_" + number + ".png"));

            yield return new WaitForSeconds(5f);
            // Entrances 0 and 1 are each used once. An entrance missing its outside or inside half
            // logs a failure and the loop moves on to the next id.
            for (var id = 0; id < 2; id++)
            {
                var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where((e) => e.entranceId == id).ToArray();
                var outsideDoor = doors.FirstOrDefault((e) => e.isEntranceToBuilding);
                var insideDoor = doors.FirstOrDefault((e) => !e.isEntranceToBuilding);
                if (outsideDoor == null || insideDoor == null)
                {
                    log.LogError(string.Format("AUTOTEST fail: entrance {0} outside={1} inside={2}", id, outsideDoor != null, insideDoor != null));
                    continue;
                }
                log.LogInfo(string.Format("AUTOTEST entrance {0} spawned={1} trigger={2}", id, outsideDoor.IsSpawned,
                    outsideDoor.GetComponent<InteractTrigger>() != null));
                // The outer door's interact event is invoked directly with the player, with no key
                // press.
                outsideDoor.GetComponent<InteractTrigger>().onInteract.Invoke(player);
                yield return new WaitForSeconds(4f);
                log.LogInfo(string.Format("AUTOTEST entrance {0} went in: player={1:F1} insideFactory={2} dead={3} grounded={4} arrivedAt={5:F1}",
                    id, player.transform.position, player.isInsideFactory, player.isPlayerDead, player.thisController.isGrounded, insideDoor.entrancePoint.position));
                // A player who ends up well below the inside door has fallen out of the interior.
                if (player.transform.position.y < insideDoor.entrancePoint.position.y - 5f)
                {
                    // For example, with the inside door at y = -200, a player at -206 fails and a
                    // player at -204 passes.
                    log.LogError("AUTOTEST fail: fell out of the interior at entrance " + id);
                }
                log.LogInfo(string.Format("AUTOTEST entrance {0} inside door at={1:F2} facing={2:F0}", id, insideDoor.transform.position,
                    insideDoor.transform.eulerAngles));
                // The inside door's own teleport brings the player back out before the next
                // entrance.
                insideDoor.TeleportPlayer();
                yield return new WaitForSeconds(4f);
                log.LogInfo(string.Format("AUTOTEST entrance {0} came out: player={1:F1} insideFactory={2} dead={3}", id, player.transform.position,
                    player.isInsideFactory, player.isPlayerDead));
            }

            // Photograph and Checks run only in round 1. Reports runs in both rounds, between
            // those two.
            if (number == 1)
            {
                yield return Photograph(player);
            }
            Reports(day);
            if (number == 1)
            {
                yield return Checks(player);
            }

            // Counts scrap inside the building across the whole map, plus vents and spawned
            // enemies.
            int scrap = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count((g) => g.isInFactory && g.itemProperties.isScrap);
            log.LogInfo(string.Format("AUTOTEST interior scrap={0} vents={1} enemies={2}", scrap, UnityEngine.Object.FindObjectsOfType<EnemyVent>().Length,
                RoundManager.Instance.SpawnedEnemies.Count));
            // An item counts as vault scrap when it lies within 9 units of the vault tile's origin
            // in the tile's local space. A missing vault makes the count 0.
            var vaultTile = VaultAlarm.FindVault();
            log.LogInfo("AUTOTEST vault scrap=" + UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(
                (g) => g.isInFactory && g.itemProperties.isScrap && vaultTile != null
                    && vaultTile.InverseTransformPoint(g.transform.position).magnitude < 9f));
            LogVentPaths();
            // Round 2 only: from the ship, it checks every 10 seconds, up to 240, for the first
            // enemy. A spawn at 25 seconds is seen at the third check, with waited at 30.
            if (number == 2)
            {
                player.TeleportPlayer(start.middleOfShipNode.position, false, 0f, false, true);
                waited = 0;
                while (waited < 240 && RoundManager.Instance.SpawnedEnemies.Count == 0)
                {
                    yield return new WaitForSeconds(10f);
                    waited += 10;
                }
                // Each enemy is listed by name and tagged (out) or (in) according to its isOutside
                // flag.
                var hatched = string.Join(",", RoundManager.Instance.SpawnedEnemies.Select((e) => e.enemyType.enemyName + (e.isOutside ? "(out)" : "(in)")));
                log.LogInfo(string.Format("AUTOTEST enemies after waiting: {0} [{1}]", RoundManager.Instance.SpawnedEnemies.Count, hatched));
            }

            //go back inside the ship so the departure does not strand the player on the moon
            player.TeleportPlayer(start.middleOfShipNode.position, false, 0f, false, true);
            // The flags are set back only after the teleport, so they match the player's new place
            // in the ship.
            player.isInHangarShipRoom = true;
            player.isInElevator = true;
            yield return new WaitForSeconds(5f);

            log.LogInfo("AUTOTEST leaving");
            // The lever is looked up again instead of reusing the one from the landing.
            var leaveLever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            leaveLever.LeverAnimation();
            leaveLever.PullLever();
            waited = 0;
            // Waits up to 180 one-second steps for ship phase. Either outcome is logged at info
            // level, with a fail prefix on a timeout.
            while (waited < 180 && !start.inShipPhase)
            {
                yield return new WaitForSeconds(1f);
                waited++;
            }
            log.LogInfo(start.inShipPhase ? "AUTOTEST done: back in orbit" : "AUTOTEST fail: take off did not finish within 180s");
        }

        // Cheap things to check on the way past, so they do not need runs of their own:
        // the vault alarm, the current by night and by day, the tide and the hook.
        private static IEnumerator Checks(PlayerControllerB body)
        {
            // Picks the first loose scrap item within 9 local units of the vault. It is marked
            // held for six seconds, as if picked up, and the change in spawned enemies is logged.
            var vault = VaultAlarm.FindVault();
            var vaultScrap = vault == null ? null : UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(
                (g) => g.isInFactory && g.itemProperties.isScrap && !g.isHeld && vault.InverseTransformPoint(g.transform.position).magnitude < 9f);
            if (vaultScrap == null)
            {
                log.LogError("AUTOTEST fail: no scrap in the vault");
            }
            else
            {
                int before = RoundManager.Instance.SpawnedEnemies.Count;
                vaultScrap.isHeld = true;
                yield return new WaitForSeconds(6f);
                vaultScrap.isHeld = false;
                // The change is after minus before, so 3 enemies becoming 5 logs +2.
                log.LogInfo("AUTOTEST alarm enemies +" + (RoundManager.Instance.SpawnedEnemies.Count - before));
            }

            //the same place in the dark and in the day
            var clock = TimeOfDay.Instance;
            // Seconds in a day are the total time divided by the speed multiplier. The 0.01 floor
            // keeps a zero multiplier from dividing by zero. For example, 900 and 1 give 900
            // seconds.
            var daySeconds = clock.totalTime / Mathf.Max(0.01f, clock.globalTimeSpeedMultiplier);
            // This is arithmetic on daySeconds and Cycles. With 900 seconds and a Cycles of 3, it
            // gives (12 + 12/300) / 3 ≈ 4.013.
            var nightAt = (12f + 12f / (daySeconds / NightCurrent.Cycles)) / NightCurrent.Cycles;
            // Each leg sets the override time, puts the player on the same spot, and lets one
            // second pass before recording the start point. It then samples four times, one second
            // apart.
            foreach (var leg in new[] { ("night", nightAt), ("day", 0.3f) })
            {
                NightCurrentRun.TimeOverride = leg.Item2;
                body.TeleportPlayer(new Vector3(-33f, 0.5f, 55f), false, 0f, false, true);
                yield return new WaitForSeconds(1f);
                Vector3 from = body.transform.position;
                for (int second = 0; second < 4; second++)
                {
                    yield return new WaitForSeconds(1f);
                    log.LogInfo(string.Format("AUTOTEST current {0} t={1} at=({2:F1},{3:F1}) outsideEnemies={4} forces={5:F2}", leg.Item1, second, body.transform.position.x,
                        body.transform.position.z, RoundManager.Instance.SpawnedEnemies.Count((e) => e != null && e.isOutside), body.externalForces.magnitude));
                }
                // Only horizontal drift counts, because y is zeroed on both ends. Going from (-33,
                // 55) to (-30, 59) gives 5.00 m.
                float moved = Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(body.transform.position.x, 0f, body.transform.position.z));
                log.LogInfo(string.Format("AUTOTEST current {0} moved={1:F2} m", leg.Item1, moved));
            }
            // Cleared so the current follows the real clock again after the two legs.
            NightCurrentRun.TimeOverride = null;

            // The tide and hook checks run one after the other, each waiting for the previous one
            // to finish.
            yield return CheckTide(body);
            yield return CheckHook(body);
        }

        // The hook throws whoever touches it upward, holds them only briefly at the top and lets them fall,
        // and the fall has to leave the player alive with ten health.
        private static IEnumerator CheckHook(PlayerControllerB body)
        {
            // The first transform with that exact name anywhere in the scene is used.
            var hook = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault((t) => t.name == "FishHook_3");
            if (hook == null)
            {
                log.LogError("AUTOTEST fail: no hook to touch");
                yield break;
            }

            var round = StartOfRound.Instance;
            FishHooks.NewLanding();
            // Full health and allowed death make the fall's damage land for real. Death is
            // switched off again once the loop ends.
            body.health = 100;
            round.allowLocalPlayerDeath = true;

            // The player starts 1.2 units below the hook, so the rise is measured from there.
            float floor = hook.position.y - 1.2f;
            body.TeleportPlayer(new Vector3(hook.position.x, floor, hook.position.z), false, 0f, false, true);
            float highest = floor;
            float reached = 0f;
            float left = 0f;
            // Runs one frame at a time for up to 8 seconds of accumulated frame time. It stops
            // early as soon as health leaves 100, which is normally the landing.
            for (float elapsed = 0f; elapsed < 8f && body.health == 100; elapsed += Time.deltaTime)
            {
                float here = body.transform.position.y;
                // A new peak needs to beat the old one by 0.01, so small jitter does not restart
                // the hang timer.
                if (here > highest + 0.01f)
                {
                    highest = here;
                    reached = elapsed;
                    left = 0f;
                }
                else if (left == 0f && highest - floor > 40f && here < highest - 2f)
                {
                    left = elapsed;
                }
                yield return null;
            }
            round.allowLocalPlayerDeath = false;
            log.LogInfo(string.Format("AUTOTEST hook rose={0:F1} m hung={1:F2} s health={2} dead={3}", highest - floor, left - reached, body.health, body.isPlayerDead));
            // To pass, the rise must be at least 70 units and a drop must be recorded. The hang
            // may last at most 0.5 seconds, and the player must end alive with exactly 10 health.
            // A peak at 1.20 s and a drop at 1.55 s hang 0.35 s and pass.
            if (highest - floor < 70f || left == 0f || left - reached > 0.5f || body.health != 10 || body.isPlayerDead)
            {
                log.LogError("AUTOTEST fail: hook");
            }
            // Health is reset so later steps start from full.
            body.health = 100;
        }

        // The water inside at several times of the night: dry before the tide, over the head on the lowest
        // floor and knee deep at the entrance while it is high, and gone again once it has drained.
        private static IEnumerator CheckTide(PlayerControllerB body)
        {
            // The null-conditional chain turns a missing generator or dungeon into null, which is
            // handled below together with a missing main door.
            var dungeon = RoundManager.Instance.dungeonGenerator?.Generator?.CurrentDungeon;
            var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault((e) => e.entranceId == 0 && e.isEntranceToBuilding);
            if (dungeon == null || door == null)
            {
                log.LogError("AUTOTEST fail: no dungeon for the tide");
                yield break;
            }

            // The player enters through entrance 0 before the water is tested inside.
            door.GetComponent<InteractTrigger>().onInteract.Invoke(body);
            yield return new WaitForSeconds(4f);

            // Gathers every AINode-tagged transform in every tile and sorts them by height, so the
            // first is the lowest point of the interior.
            var floors = dungeon.AllTiles
                .SelectMany((t) => t.GetComponentsInChildren<Transform>().Where((c) => c.CompareTag("AINode")))
                .OrderBy((c) => c.position.y).ToArray();
            var low = floors.First();
            // The first AINode of the first tile whose name starts with InteriorStart stands for
            // the entrance area.
            var near = dungeon.AllTiles.First((t) => t.name.StartsWith("InteriorStart"))
                .GetComponentsInChildren<Transform>().First((c) => c.CompareTag("AINode"));
            var clock = TimeOfDay.Instance;
            var daySeconds = clock.totalTime / Mathf.Max(0.01f, clock.globalTimeSpeedMultiplier);
            // Each leg is an offset in seconds from the tide warning: 60 before it, 210 after it
            // twice at two places, and 600 after it.
            foreach (var leg in new[] { ("dry", -60f, low), ("deep", 210f, low), ("entrance", 210f, near), ("drained", 600f, low) })
            {
                // Seconds are turned into a fraction of the day. With a 900-second day, 210
                // seconds adds about 0.233 to WarnAt.
                TideRun.TimeOverride = TideSchedule.WarnAt + leg.Item2 / daySeconds;
                // Two seconds let the water reach its level before the player is placed 0.2 units
                // above the node and given three seconds to settle.
                yield return new WaitForSeconds(2f);
                body.TeleportPlayer(leg.Item3.position + Vector3.up * 0.2f, false, 0f, false, true);
                yield return new WaitForSeconds(3f);
                // The head counts as under water only when the player is underwater and the camera
                // lies inside the water collider's bounds.
                bool head = body.isUnderwater && body.underwaterCollider != null && body.underwaterCollider.bounds.Contains(body.gameplayCamera.transform.position);
                log.LogInfo(string.Format("AUTOTEST tide {0}: floor={1:F1} surface={2:F1} feetInWater={3} headUnder={4} hindered={5}",
                    leg.Item1, leg.Item3.position.y - TideRun.EntranceFloor, TideRun.Surface - TideRun.EntranceFloor, body.isUnderwater, head,
                    body.isMovementHindered));
                // Deep must put the head under with hindrance 1. Entrance must be wet with the
                // head above and hindrance 1. Dry and drained must show no water and no hindrance.
                if ((leg.Item1 == "deep" && !(head && body.isMovementHindered == 1))
                    || (leg.Item1 == "entrance" && (head || !body.isUnderwater || body.isMovementHindered != 1))
                    || (leg.Item1 != "deep" && leg.Item1 != "entrance" && (head || body.isUnderwater || body.isMovementHindered != 0)))
                {
                    log.LogError("AUTOTEST fail: tide " + leg.Item1);
                }
            }

            // The lowest node has to lie at least 5 units below the entrance floor. A node at -3.0
            // relative to the floor fails.
            if (low.position.y - TideRun.EntranceFloor > -5f)
            {
                log.LogError("AUTOTEST fail: no floor below the entrance");
            }
            // The override is cleared before leaving through the inside door of entrance 0.
            TideRun.TimeOverride = null;
            UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(
                (e) => e.entranceId == 0 && !e.isEntranceToBuilding).TeleportPlayer();
            yield return new WaitForSeconds(4f);
        }

        // Clock, scan markers, door icons, creatures and diner rooms, gathered onto one log so a run says
        // all of them at once.
        private static void Reports(float earlier)
        {
            var clock = TimeOfDay.Instance;
            float now = clock.normalizedTimeOfDay;
            // Zero or negative means the clock has not moved since the reading taken before the
            // player left the ship.
            float moved = now - earlier;
            log.LogInfo(string.Format("AUTOTEST clock time={0:F3} moved={1:F3} shown='{2}'", now, moved,
                HUDManager.Instance.clockNumber.text.Replace("\n", " ")));
            if (moved <= 0f)
            {
                log.LogError("AUTOTEST fail: time of day is standing still");
            }

            // Expects exactly two nodes named with the ScanNode_ prefix. It also needs a hover
            // icon on every outside door, and All is true when no such door exists.
            var scans = UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>()
                .Where((n) => n.name.StartsWith("ScanNode_")).Select((n) => n.headerText).ToArray();
            bool icons = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where((e) => e.isEntranceToBuilding)
                .All((e) => e.GetComponent<InteractTrigger>().hoverIcon != null);
            log.LogInfo("AUTOTEST scan nodes=[" + string.Join(",", scans) + "] doorIcons=" + icons);
            if (scans.Length != 2 || !icons)
            {
                log.LogError("AUTOTEST fail: scan markers or door icons missing");
            }

            // Live enemies are grouped by name and shown as name x count.
            var kinds = RoundManager.Instance.SpawnedEnemies.Where((e) => e != null).GroupBy(
                (e) => e.enemyType.enemyName).Select((g) => g.Key + "x" + g.Count());
            int hives = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count((g) => g.itemProperties.itemName == "Hive");
            var birds = UnityEngine.Object.FindObjectsOfType<RadMechAI>();
            log.LogInfo("AUTOTEST creatures [" + string.Join(", ", kinds) + "] hives=" + hives
                + " oldBirds=" + birds.Length
                + " at=" + string.Join(" ", birds.Select((b) => b.transform.position.ToString("F0"))));
            // The expected old-bird count comes from DinerRules for the current eclipse state;
            // exactly four items named Hive are also required.
            if (birds.Length != DinerRules.OldBirds(LunarEclipse.Active) || hives != 4)
            {
                log.LogError("AUTOTEST fail: expected " + DinerRules.OldBirds(LunarEclipse.Active) + " old birds and four hives");
            }

            // The last two fields are the level's enemy power limits, labelled inside and outside.
            log.LogInfo(string.Format("AUTOTEST diner doors={0} locked={1} keys={2} lit={3} lunar={4} weather={5} inside={6} outside={7}",
                DinerRooms.DoorCount, UnityEngine.Object.FindObjectsOfType<DoorLock>().Count((d) => d.isLocked),
                UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count((g) => g is KeyItem), DinerRooms.LitCount,
                LunarEclipse.Active, StartOfRound.Instance.currentLevel.currentWeather,
                StartOfRound.Instance.currentLevel.maxEnemyPowerCount, StartOfRound.Instance.currentLevel.maxOutsideEnemyPowerCount));
            // At least 10 diner doors and at least one lit room are required.
            if (DinerRooms.DoorCount < 10 || DinerRooms.LitCount == 0)
            {
                log.LogError("AUTOTEST fail: diner doors or lit rooms missing");
            }
        }

        // Goes inside and takes screenshots of each kind of room, then of a door from both sides.
        private static IEnumerator Photograph(PlayerControllerB player)
        {
            // The player enters through entrance 0 and later leaves through the same entrance's
            // inside door.
            var outside = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault((e) => e.entranceId == 0 && e.isEntranceToBuilding);
            var dungeon = RoundManager.Instance.dungeonGenerator?.Generator?.CurrentDungeon;
            if (outside == null || dungeon == null)
            {
                log.LogError("AUTOTEST fail: nothing to photograph");
                yield break;
            }
            outside.GetComponent<InteractTrigger>().onInteract.Invoke(player);
            yield return new WaitForSeconds(4f);

            var kinds = new[] { "InteriorStart", "InteriorHall", "InteriorKitchen", "InteriorFreezer", "InteriorStairs",
                "InteriorCellar", "InteriorVault", "InteriorBanquet", "InteriorCross", "InteriorLongHall", "InteriorStorage",
                "InteriorGallery", "InteriorBoiler", "InteriorQuarters" };
            foreach (string kind in kinds)
            {
                // Uses the first tile whose name starts with the kind; kinds that were not
                // generated are skipped.
                var tile = dungeon.AllTiles.FirstOrDefault((t) => t.name.StartsWith(kind));
                if (tile == null)
                {
                    continue;
                }
                var spot = tile.GetComponentsInChildren<Transform>().FirstOrDefault((t) => t.CompareTag("AINode"));
                // Stands 0.2 units above the tile's first AINode, or above the tile's origin if it
                // has none.
                player.TeleportPlayer((spot != null ? spot.position : tile.transform.position) + Vector3.up * 0.2f, false, 0f, false, true);
                for (int turn = 0; turn < 2; turn++)
                {
                    // Two shots per room, one along the tile's yaw and one turned 180 degrees. The
                    // two-second wait lets the view settle, and the one-second wait gives the
                    // capture time to finish.
                    player.thisPlayerBody.eulerAngles = new Vector3(0f, tile.transform.eulerAngles.y + turn * 180, 0f);
                    yield return new WaitForSeconds(2f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, "shot_" + kind + "_" + turn + ".png"));
                    yield return new WaitForSeconds(1f);
                }
                log.LogInfo("AUTOTEST photographed " + kind);
            }

            // A door seen from both sides, facing it.
            var door = UnityEngine.Object.FindObjectsOfType<DoorLock>().FirstOrDefault();
            if (door != null)
            {
                // Positions are taken from the door's parent NetworkObject rather than from the
                // lock itself.
                var body = door.GetComponentInParent<Unity.Netcode.NetworkObject>().transform;
                for (int side = 0; side < 2; side++)
                {
                    // The player stands 3.5 units in front of the door and then 3.5 units behind
                    // it. LookRotation(-offset) points from the player back toward the door.
                    var offset = (side == 0 ? 1f : -1f) * body.forward * 3.5f;
                    player.TeleportPlayer(body.position + offset + Vector3.up * 0.2f, false, 0f, false, true);
                    player.thisPlayerBody.eulerAngles = new Vector3(0f, Quaternion.LookRotation(-offset).eulerAngles.y, 0f);
                    yield return new WaitForSeconds(2f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, "shot_door_" + side + ".png"));
                    yield return new WaitForSeconds(1f);
                }
                log.LogInfo(string.Format("AUTOTEST photographed a door scale={0:F2}", body.localScale));
            }

            UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(
                (e) => e.entranceId == 0 && !e.isEntranceToBuilding).TeleportPlayer();
            yield return new WaitForSeconds(4f);
        }

        private static void LogInterior()
        {
            // A missing generator or dungeon logs a failure and skips the layout.
            var generator = RoundManager.Instance.dungeonGenerator == null ? null : RoundManager.Instance.dungeonGenerator.Generator;
            if (generator == null || generator.CurrentDungeon == null)
            {
                log.LogError("AUTOTEST fail: no dungeon");
                return;
            }

            var tiles = generator.CurrentDungeon.AllTiles;
            // Each tile is logged with (Clone) stripped from its name and its x and z rounded to
            // whole units.
            var layout = string.Join(" ", tiles.Select((t) => t.name.Replace("(Clone)", "") + "@" + t.transform.position.x.ToString("F0")
                + "," + t.transform.position.z.ToString("F0")));
            log.LogInfo(string.Format("AUTOTEST interior flow={0} tiles={1} layout=[{2}]", generator.DungeonFlow.name, tiles.Count, layout));

            // Counts tiles per name, sorted by name, as in InteriorHallx5.
            var kinds = tiles.GroupBy((t) => t.name.Replace("(Clone)", "")).OrderBy((g) => g.Key).Select((g) => g.Key + "x" + g.Count());
            log.LogInfo("AUTOTEST kinds " + string.Join(" ", kinds));
            if (generator.DungeonFlow.name == "BrinebiteDinerFlow")
            {
                // Only the diner flow is held to 16 to 32 rooms; other flows are only logged.
                if (tiles.Count < 16 || tiles.Count > 32)
                {
                    log.LogError("AUTOTEST fail: " + tiles.Count + " rooms, want about 24");
                }
            }

            if (generator.DungeonFlow.name == "BrinebiteDinerFlow")
            {
                // The diner flow must have exactly one tile whose name starts with InteriorVault.
                if (tiles.Count(t => t.name.StartsWith("InteriorVault")) != 1)
                {
                    log.LogError("AUTOTEST fail: there must be exactly one vault");
                }
            }
        }

        // Logs for every vent whether a NavMesh path leads from it to the main inside door.
        private static void LogVentPaths()
        {
            // The inside door of entrance 0 is the shared target for every vent.
            var main = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(
                (e) => e.entranceId == 0 && !e.isEntranceToBuilding);
            if (main == null)
            {
                log.LogError("AUTOTEST fail: no inside door");
                return;
            }
            foreach (var vent in UnityEngine.Object.FindObjectsOfType<EnemyVent>())
            {
                var path = new NavMeshPath();
                // Both ends are snapped to the NavMesh within 3 units before the path is computed.
                // A failed snap, a failed calculation or a partial path all log the vent as
                // blocked.
                bool ok = NavMesh.SamplePosition(vent.floorNode.position, out var a, 3f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(main.entrancePoint.position, out var b, 3f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete;
                log.LogInfo(string.Format("AUTOTEST vent path {0} from {1:F1}", ok ? "ok" : "blocked", vent.floorNode.position));
            }
        }
    }
}
