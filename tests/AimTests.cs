// VR aim assist and hand ray: LCVR's right-hand controller hovers and grabs through the
// swapped ray; items, doors and walls placed around the hand, whose pose the test sets.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LCVR.Player;
using TrucTweaks;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test runs its body through World, so the hand pose, the four aim settings and the player's
/// held state are restored even when an assertion fails.
/// </summary>
public class AimTests
{
    /// <summary>
    /// The hand's position in every test; items, doors and walls are placed relative to it.
    /// </summary>
    static readonly Vector3 P = new Vector3(60, 1, 60);
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Makes a named object with the given layer and tag, centred at the point, with a box collider
    /// of that size, and records it in made so World destroys it afterwards.
    /// </summary>
    static GameObject Box(List<GameObject> made, string name, int layer, string tag, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = layer, tag = tag };
        made.Add(go);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// A 10 cm cube on layer 6 tagged PhysicsProp that can be picked up.
    /// </summary>
    static GrabbableObject Item(List<GameObject> made, Vector3 at) =>
        Box(made, "Bolt", 6, "PhysicsProp", at, Vector3.one * 0.1f).AddComponent<GrabbableObject>();

    static InteractTrigger Door(List<GameObject> made, Vector3 at)
    {
        // A 30 by 30 by 10 cm trigger on layer 9; its hoverTip is the text the cursor tip is
        // expected to show once it is hovered.
        var door = Box(made, "Door", 9, "InteractTrigger", at, new Vector3(0.3f, 0.3f, 0.1f)).AddComponent<InteractTrigger>();
        door.hoverTip = "Open door : [E]";
        return door;
    }

    /// <summary>The hand at P pointing along +z (turned by yaw degrees), one frame run.</summary>
    static void Aim(VRController hand, float yaw = 0)
    {
        hand.transform.position = P;
        // Yaw turns the hand about the vertical axis, so a yaw of 10 points it 10° from +z toward
        // +x.
        hand.transform.rotation = Quaternion.Euler(0, yaw, 0);
        // One frame lets the hand's per-frame update see the new pose before the test reads hover
        // state or the ray.
        Engine.Frame();
    }

    /// <summary>
    /// Calls the hand's non-public BeginGrabObject through reflection, as a grab press would; if
    /// that method is not found, GetMethod gives null and Invoke throws.
    /// </summary>
    static void Grab(VRController hand) =>
        typeof(VRController).GetMethod("BeginGrabObject", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(hand, null);

    /// <summary>Runs the body with the hand and its own objects; then empties the hand, removes them, puts the hand and settings back.</summary>
    static void World(Action<VRController, List<GameObject>> body)
    {
        // Reading Host.Game boots the shared game the first time.
        _ = Host.Game;
        var hand = UnityEngine.Object.FindObjectOfType<VRController>();
        var (pos, rot) = (hand.transform.localPosition, hand.transform.localRotation);
        // The four settings are saved here and written back in finally, so a test that changes
        // them cannot affect later ones.
        var (aim, radius, ray, angle) = (Plugin.AimAssist.Value, Plugin.AimAssistRadius.Value, Plugin.HandRayOnTarget.Value, Plugin.HandRayGuideAngle.Value);
        var made = new List<GameObject>();
        try { body(hand, made); }
        finally
        {
            (Plugin.AimAssist.Value, Plugin.AimAssistRadius.Value, Plugin.HandRayOnTarget.Value, Plugin.HandRayGuideAngle.Value) = (aim, radius, ray, angle);
            // Only slots holding objects made by this test are emptied; items the player had
            // before are left.
            for (int i = 0; i < Me.ItemSlots.Length; i++)
                if (Me.ItemSlots[i] != null && made.Contains(Me.ItemSlots[i].gameObject)) Me.ItemSlots[i] = null;
            Me.currentlyHeldObject = Me.currentlyHeldObjectServer = null;
            Me.isHoldingObject = false;
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            (hand.transform.localPosition, hand.transform.localRotation) = (pos, rot);
            // A last frame makes the hand update at its restored pose.
            Engine.Frame();
        }
    }

    [Fact]
    public void AnItemJustBesideTheRayIsHoveredAndGrabbedWithinTheRadius() => World((hand, made) =>
    {
        var bolt = Item(made, P + new Vector3(0.1f, 0, 1.5f));   // 5 cm from the ray
        // With a radius of 0 the bolt is neither hovered nor grabbed.
        Plugin.AimAssistRadius.Value = 0f;
        Aim(hand);
        Assert.False(hand.IsHovering);
        Grab(hand);
        Assert.Null(Me.currentlyHeldObjectServer);

        // An 8 cm radius would cover the 5 cm gap, but with AimAssist off the bolt is still
        // missed.
        Plugin.AimAssistRadius.Value = 0.08f;
        Plugin.AimAssist.Value = false;
        Aim(hand);
        Assert.False(hand.IsHovering);
        Grab(hand);
        Assert.Null(Me.currentlyHeldObjectServer);

        // Not through a wall that the ray hits first.
        Plugin.AimAssist.Value = true;
        // A 2 by 2 m wall 1 m ahead stands between the hand and the bolt at 1.5 m.
        var wall = Box(made, "Wall", 8, "Untagged", P + new Vector3(0, 0, 1), new Vector3(2, 2, 0.1f));
        Aim(hand);
        Assert.False(hand.IsHovering);
        // Deactivating the wall takes it out of the ray's way, so the next aim reaches the bolt.
        wall.SetActive(false);

        Aim(hand);
        Assert.True(hand.IsHovering);
        Assert.Equal("Grab : [E]", Me.cursorTip.text);
        Grab(hand);
        Assert.Same(bolt, Me.currentlyHeldObjectServer);
        Assert.True(bolt.isHeld);
    });

    [Fact]
    public void TheHeldItemNoLongerBlocksTheRay() => World((hand, made) =>
    {
        // A long item held along the ray, 10 to 50 cm in front of the hand; a door 2 m away.
        var held = Item(made, P);
        // Centre 0.3 and length 0.4 make the collider span 0.1 to 0.5 m in front of the hand,
        // right along the ray.
        held.GetComponent<BoxCollider>().center = new Vector3(0, 0, 0.3f);
        held.GetComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.4f);
        var door = Door(made, P + new Vector3(0, 0, 2));
        Aim(hand);
        hand.GrabItem(held);
        Assert.Same(held, Me.currentlyHeldObjectServer);

        // With AimAssist off the door 2 m ahead is not hovered while this item is held; with it
        // on, even at radius 0, it is.
        Plugin.AimAssist.Value = false;
        Aim(hand);
        Assert.False(hand.IsHovering);
        Assert.Null(Me.hoveringOverTrigger);

        Plugin.AimAssist.Value = true;
        Plugin.AimAssistRadius.Value = 0f;
        Aim(hand);
        Assert.True(hand.IsHovering);
        Assert.Same(door, Me.hoveringOverTrigger);
        Assert.Equal("Open door : [E]", Me.cursorTip.text);
    });

    [Fact]
    public void HandRayIsWhiteOnTheTargetOrangeInTheGuideConeAndHiddenOtherwise() => World((hand, made) =>
    {
        Plugin.HandRayOnTarget.Value = true;
        Plugin.HandRayGuideAngle.Value = 15f;
        Door(made, P + new Vector3(0, 0, 2));
        Aim(hand);
        // The ray is a child of the hand found by name.
        var line = hand.transform.Find("TrucTweaks.HandRay").GetComponent<LineRenderer>();
        Assert.True(line.enabled);
        Assert.Equal(Color.white, line.startColor);
        Assert.True(line.startWidth < 0.01f);
        Assert.True(Vector3.Distance(P, line.GetPosition(0)) < 1e-3f);
        // The door's centre is 2 m ahead and its depth 0.1 m, so its near face, where the white
        // line ends, is at 1.95 m.
        Assert.True(Vector3.Distance(P + new Vector3(0, 0, 1.95f), line.GetPosition(1)) < 1e-3f);

        // 10° off the door: orange, along the hand as far as it reaches.
        Aim(hand, 10);
        Assert.False(hand.IsHovering);
        Assert.True(line.enabled);
        Assert.Equal(new Color(1f, 0.55f, 0.1f, 1f), line.startColor);
        // Off target the orange line ends at grabDistance along the hand's forward direction.
        Assert.True(Vector3.Distance(P + hand.transform.forward * Me.grabDistance, line.GetPosition(1)) < 1e-3f);

        // At 40° the door is outside the 15° guide cone, so the line is hidden.
        Aim(hand, 40);
        Assert.False(line.enabled);
        // A guide angle of 0 turns the orange guide off even at 10°.
        Plugin.HandRayGuideAngle.Value = 0f;
        Aim(hand, 10);
        Assert.False(line.enabled);
        // With HandRayOnTarget off the line stays hidden even while the door is hovered.
        Plugin.HandRayOnTarget.Value = false;
        Aim(hand);
        Assert.True(hand.IsHovering);
        Assert.False(line.enabled);
    });
}
