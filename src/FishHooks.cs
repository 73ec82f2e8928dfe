/*
 * Runs one coroutine per hook object. Each coroutine shows the hook according to the time of
 * night, watches for players under it, and lifts and drops the local player it catches. Height and
 * phase come from a HookState owned by each coroutine, while the static catch count is shared by
 * all hooks and reset by NewLanding. Each client carries only its own player, but any player
 * touching a hook starts the reel, so the hook moves for everyone.
 */
using System.Collections;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMoon;

// Each hook runs its own loop: it lifts whoever it catches and drops them back down.
internal static class FishHooks
{
    const float Reach = 0.9f;
    const float Gravity = 38f;
    const float ThrowSpeed = 15f;

    static int catches;

    public static void NewLanding() => catches = 0;

    public static IEnumerator Run(Transform hook, ManualLogSource log)
    {
        // The index is the text after the first underscore, so Hook_12 gives 12; a name that does
        // not parse ends the coroutine.
        if (!int.TryParse(hook.name.Substring(hook.name.IndexOf('_') + 1), out int index))
            yield break;

        HookState state = new();
        Vector3 rest = hook.localPosition;
        PlayerControllerB caught = null;
        float floor = 0f;

        while (hook != null)
        {
            StartOfRound round = StartOfRound.Instance;
            float night = TimeOfDay.Instance != null ? SkyCycle.NightAmount(TimeOfDay.Instance.normalizedTimeOfDay) : 0f;
            // A hook partway through a lift stays visible even after its time to be out has
            // passed.
            bool deployed = HookState.IsOut(index, night) || state.Phase != HookPhase.Waiting;
            if (hook.gameObject.activeSelf != deployed)
                hook.gameObject.SetActive(deployed);

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool touching = false;
            if (deployed && state.Phase == HookPhase.Waiting && round.shipHasLanded)
            {
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
                        continue;
                    // A local player whose controller is off is skipped, which also keeps a player
                    // being carried from being caught by a second hook.
                    if (player == local && !player.thisController.enabled)
                        continue;
                    if (Touches(player, hook.position))
                    {
                        touching = true;
                        if (player != local)
                            continue;
                        caught = player;
                        // The height at the catch becomes the ground the drop falls back to.
                        floor = player.transform.position.y;
                        catches++;
                        log.LogInfo($"BRINEBITE hook {index} caught the local player");
                    }
                }
            }

            float rise = state.Step(touching, Time.deltaTime);
            hook.localPosition = rest + Vector3.up * rise;

            if (caught != null)
            {
                if (caught.isPlayerDead || round.shipIsLeaving)
                {
                    Release(caught);
                    caught = null;
                }
                else if (state.Phase == HookPhase.Returning)
                {
                    // At the top the player is placed once more and handed to Drop. Drop runs on
                    // StartOfRound so it outlives this hook's loop, and the hook then sinks back
                    // empty.
                    Carry(caught, hook.position);
                    round.StartCoroutine(Drop(caught, floor, log));
                    caught = null;
                }
                else if (state.Phase != HookPhase.Waiting)
                {
                    Carry(caught, hook.position);
                }
            }
            yield return null;
        }

        if (caught != null)
            Release(caught);
    }

    static bool Touches(PlayerControllerB player, Vector3 point)
    {
        Vector3 delta = point - player.transform.position;
        // A player counts as caught within 0.9 horizontally, with the hook from 0.3 below to 2.6
        // above the player's feet.
        return new Vector2(delta.x, delta.z).magnitude < Reach && delta.y > -0.3f && delta.y < 2.6f;
    }

    static void Carry(PlayerControllerB player, Vector3 point)
    {
        // Turning the controller off keeps it from moving the player away from the set position,
        // and resetting gravity stops fall speed from building up while the player hangs.
        player.thisController.enabled = false;
        player.transform.position = point - Vector3.up * 1.4f;
        player.ResetFallGravity();
    }

    // Falls like a body to the true ground, and dies there on the second catch.
    static IEnumerator Drop(PlayerControllerB player, float floor, ManualLogSource log)
    {
        // The fall starts at 15 downward and gains 38 each second, so after one second it is
        // falling at 53; the position never goes below the recorded floor.
        float speed = ThrowSpeed;
        while (player != null && !player.isPlayerDead && !StartOfRound.Instance.shipIsLeaving && player.transform.position.y > floor)
        {
            speed += Gravity * Time.deltaTime;
            Vector3 at = player.transform.position;
            at.y = Mathf.Max(floor, at.y - speed * Time.deltaTime);
            player.transform.position = at;
            player.ResetFallGravity();
            yield return null;
        }

        if (player == null || player.isPlayerDead)
            yield break;

        bool landed = !StartOfRound.Instance.shipIsLeaving;
        Release(player);
        if (!landed)
            yield break;

        // Because the catch count is shared across hooks, the second catch in a landing kills.
        // Otherwise health is cut to 10, so 100 takes 90 damage, and health of 10 or less takes
        // none.
        if (HookState.IsFatal(catches))
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
            log.LogInfo($"BRINEBITE hook drop killed the player on catch {catches}");
            yield break;
        }

        int damage = HookState.LandingDamage(player.health);
        if (damage > 0)
            player.DamagePlayer(damage, true, true, CauseOfDeath.Gravity, 0, false, Vector3.zero);
        log.LogInfo($"BRINEBITE hook drop landed, damage={damage} health={player.health}");
    }

    static void Release(PlayerControllerB player)
    {
        if (player == null || player.thisController == null)
            return;
        player.ResetFallGravity();
        if (!player.isPlayerDead)
            player.thisController.enabled = true;
    }
}
