/*
 * Adds a hold-to-use trigger and an entrance teleport to a scene object whose name marks an
 * entrance, and wires the trigger to teleport the player.
 */
using UnityEngine;

namespace LethalMoon;

// Turns a marked entrance into a held-interaction door that teleports the player inside.
internal static class EntranceSetup
{
    public static bool TryAttach(Transform target)
    {
        if (!SceneMarker.TryParseEntrance(target.name, out int id))
            return false;

        GameObject root = target.gameObject;
        Transform point = target.Find($"Entrance_{id}_Point");
        // Without the named point child or a NetworkObject on the root, the method returns false
        // before adding any component.
        if (point == null || root.GetComponent<Unity.Netcode.NetworkObject>() == null)
            return false;

        InteractTrigger trigger = root.AddComponent<InteractTrigger>();
        trigger.hoverTip = "Enter: [LMB]";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = true;
        trigger.timeToHold = 0.7f;
        trigger.timeToHoldSpeedMultiplier = 1f;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 1f;
        // Each event gets its own instance; onInteract in particular must exist before the
        // listener is added below.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();

        EntranceTeleport teleport = root.AddComponent<EntranceTeleport>();
        teleport.isEntranceToBuilding = true;
        teleport.entranceId = id;
        teleport.entrancePoint = point;
        teleport.entrancePointAudio = root.GetComponent<AudioSource>();
        teleport.audioReverbPreset = -1;
        // The listener ignores the interacting player it receives and only calls TeleportPlayer.
        trigger.onInteract.AddListener(_ => teleport.TeleportPlayer());
        return true;
    }
}
