/*
 * Builds a global post-processing volume and an ambient hum in the given scene. Every fifth of a
 * second it turns both on only while the viewed player is inside a dungeon generated from the
 * diner flow. The loop stops once the volume is destroyed along with its scene, and the profile is
 * destroyed after that.
 */
using System.Collections;
using BepInEx.Logging;
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace LethalMoon;

// The diner's dark look and sound, indoors, and only in the diner.
internal static class InteriorLook
{
    public static IEnumerator Run(UnityEngine.SceneManagement.Scene scene, DungeonFlow diner, ManualLogSource log)
    {
        GameObject go = new("BrinebiteInteriorLook");
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
        Volume volume = go.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = 100f;
        // Weight starts at 0, so the look stays off until the first check, and priority 100 lets
        // it override lower-priority volumes.
        volume.weight = 0f;

        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        VisualEnvironment env = profile.Add<VisualEnvironment>(false);
        // Sky off, black constant fog with a mean free path of 60, weak indirect light, no
        // reflections and a fixed exposure together make the dark look.
        env.skyType.Override(0);
        Fog fog = profile.Add<Fog>(false);
        fog.enabled.Override(true);
        fog.colorMode.Override(FogColorMode.ConstantColor);
        fog.color.Override(Color.black);
        fog.meanFreePath.Override(60f);
        fog.enableVolumetricFog.Override(false);

        IndirectLightingController lighting = profile.Add<IndirectLightingController>(false);
        lighting.indirectDiffuseLightingMultiplier.Override(0.08f);
        lighting.reflectionLightingMultiplier.Override(0f);

        Exposure exposure = profile.Add<Exposure>(false);
        exposure.mode.Override(ExposureMode.Fixed);
        exposure.fixedExposure.Override(7f);

        volume.sharedProfile = profile;

        AudioSource hum = go.AddComponent<AudioSource>();
        hum.clip = Synth.Drone();
        hum.loop = true;
        hum.spatialBlend = 0f;
        hum.volume = 0f;
        hum.Play();
        AudioClip drip = Synth.Drip();
        float nextDrip = 0;

        while (volume != null)
        {
            PlayerControllerB player = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // A dead player sees through the player they spectate, so the look follows that player
            // instead.
            if (player != null && player.isPlayerDead && player.spectatedPlayerScript != null)
                player = player.spectatedPlayerScript;

            DunGen.RuntimeDungeon runtime = RoundManager.Instance == null ? null : RoundManager.Instance.dungeonGenerator;
            bool here = runtime != null && runtime.Generator.DungeonFlow == diner
                && player != null && player.isInsideFactory;
            float target = here ? 1f : 0f;
            if (target != volume.weight)
            {
                volume.weight = target;
                log.LogInfo($"BRINEBITE interior look {(target > 0 ? "on" : "off")}");
            }

            // The hum moves by at most 0.2 per tick, so the 0.1 target is reached in a single
            // step.
            hum.volume = Mathf.MoveTowards(hum.volume, target * 0.1f, 0.2f);
            if (here && Time.time > nextDrip)
            {
                hum.PlayOneShot(drip, 0.3f);
                // Drips come at random gaps of 3 to 9 seconds, and only while the viewer is
                // inside.
                nextDrip = Time.time + Random.Range(3f, 9f);
            }
            yield return new WaitForSeconds(0.2f);
        }
        // The profile and its components outlive the scene, so they go with it.
        foreach (VolumeComponent part in profile.components) Object.Destroy(part);
        Object.Destroy(profile);
    }
}
