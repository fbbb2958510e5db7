/*
 * Eases aiming with LCVR's hand ray. LCVR's hand controller casts one ray per frame to hover
 * items, doors and switches, and casts it again to grab. A transpiler swaps that Physics.Raycast
 * call, in both methods, for Raycast below, which skips the item held in the hand and accepts an
 * interactable lying just beside the ray, so LCVR's own hover and grab code takes it as its
 * target. A postfix on the per-frame method draws a thin ray from the hand: white to the target,
 * orange while an interactable lies in the guide cone, hidden otherwise. Both options are read
 * on every call, so changing them takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TrucTweaks;

/// <summary>
/// Aide à la visée VR : rayon plus tolérant, objet tenu ignoré, et fin rayon de la main vers la cible.
/// </summary>
internal static class VrAimAssist
{
    private static FieldInfo _origin;            // VRController.InteractOrigin
    private static PropertyInfo _hovering;       // VRController.IsHovering
    /// <summary>
    /// What the last swapped ray found: the hit point when it is an interactable, the reach and
    /// the mask it was cast with (read again by the guide cone).
    /// </summary>
    private static Vector3? _targetPoint;
    private static float _reach;
    private static int _mask;

    private static readonly Color White = Color.white;
    private static readonly Color Orange = new Color(1f, 0.55f, 0.1f, 1f);

    internal static void Patch(Harmony h)
    {
        if (!SoftDeps.Has("io.daxcess.lcvr")) return;
        try
        {
            var type = AccessTools.TypeByName("LCVR.Player.VRController");
            var late = type == null ? null : AccessTools.Method(type, "LateUpdate");
            var grab = type == null ? null : AccessTools.Method(type, "BeginGrabObject");
            _origin = type == null ? null : AccessTools.Field(type, "InteractOrigin");
            _hovering = type == null ? null : AccessTools.Property(type, "IsHovering");
            if (late == null || grab == null || _origin == null || _hovering == null)
            {
                Plugin.Log.LogWarning("Visée VR : VRController de LCVR non reconnu, aide désactivée.");
                return;
            }
            var swap = new HarmonyMethod(typeof(VrAimAssist), nameof(SwapRaycast));
            h.Patch(late, transpiler: swap, postfix: new HarmonyMethod(typeof(VrAimAssist), nameof(AfterLateUpdate)));
            h.Patch(grab, transpiler: swap);
            Plugin.Log.LogInfo($"Visée VR : aide={Plugin.AimAssist.Value} ({Plugin.AimAssistRadius.Value} m), rayon={Plugin.HandRayOnTarget.Value}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Visée VR : patch impossible : " + e.Message); }
    }

    /// <summary>
    /// Replaces each call of Physics.Raycast(Ray, out RaycastHit, float, int) with Raycast below,
    /// which takes the same arguments.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapRaycast(IEnumerable<CodeInstruction> code)
    {
        MethodInfo ours = AccessTools.Method(typeof(VrAimAssist), nameof(Raycast));
        var types = ours.GetParameters().Select(p => p.ParameterType).ToArray();
        foreach (var ci in code)
        {
            if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo m
                && m.DeclaringType == typeof(Physics) && m.Name == nameof(Physics.Raycast)
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(types))
                ci.operand = ours;
            yield return ci;
        }
    }

    /// <summary>
    /// LCVR's ray, eased: the nearest hit that is not the held item; when that is not an
    /// interactable, the nearest interactable within AimAssistRadius of the ray, if it lies
    /// before that hit. With AimAssist off, the plain ray.
    /// </summary>
    private static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
    {
        _reach = maxDistance;
        _mask = layerMask;
        _targetPoint = null;
        bool found;
        if (!Plugin.AimAssist.Value)
            found = Physics.Raycast(ray, out hit, maxDistance, layerMask);
        else
        {
            GrabbableObject held = Held();
            // Le rayon exact, sans les colliders de l'objet tenu en main.
            var exact = Physics.RaycastAll(ray, maxDistance, layerMask).OrderBy(x => x.distance)
                .Where(x => !IsHeld(x.collider, held)).Take(1).ToList();
            found = exact.Count > 0;
            hit = found ? exact[0] : default;
            float radius = Plugin.AimAssistRadius.Value;
            if (radius > 0f && !(found && Interactable(hit.collider)))
            {
                // Un objet tout près du rayon, mais pas derrière ce que le rayon touche déjà.
                foreach (var near in Physics.SphereCastAll(ray, radius, maxDistance, layerMask).OrderBy(x => x.distance))
                {
                    if (found && near.distance > hit.distance) break;
                    if (IsHeld(near.collider, held) || !Interactable(near.collider)) continue;
                    hit = near;
                    found = true;
                    break;
                }
            }
        }
        if (found && Interactable(hit.collider)) _targetPoint = hit.point;
        return found;
    }

    /// <summary>
    /// After LCVR's frame: the hand ray. White from the hand to what LCVR now hovers; orange along
    /// the hand when an interactable lies within HandRayGuideAngle; hidden otherwise.
    /// </summary>
    private static void AfterLateUpdate(Component __instance)
    {
        try
        {
            var origin = _origin.GetValue(__instance) as Transform;
            LineRenderer line = Line(__instance);
            if (origin == null || line == null) return;
            bool hovering = _hovering.GetValue(__instance) is bool b && b;
            if (!Plugin.HandRayOnTarget.Value)
                line.enabled = false;
            else if (hovering && _targetPoint.HasValue)
                Draw(line, origin.position, _targetPoint.Value, White);
            else if (InGuideCone(origin))
                Draw(line, origin.position, origin.position + origin.forward * _reach, Orange);
            else
                line.enabled = false;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Visée VR : rayon de la main : " + e.Message); }
    }

    private static bool InGuideCone(Transform origin)
    {
        float angle = Plugin.HandRayGuideAngle.Value;
        if (angle <= 0f || _reach <= 0f) return false;
        GrabbableObject held = Held();
        foreach (var c in Physics.OverlapSphere(origin.position, _reach, _mask))
        {
            if (IsHeld(c, held) || !Interactable(c)) continue;
            if (Vector3.Angle(origin.forward, c.bounds.center - origin.position) <= angle) return true;
        }
        return false;
    }

    private static void Draw(LineRenderer line, Vector3 from, Vector3 to, Color color)
    {
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startColor = line.endColor = color;
        line.enabled = true;
    }

    /// <summary>
    /// The hand's line, made once under the controller: thin, in world space, two points.
    /// </summary>
    private static LineRenderer Line(Component controller)
    {
        Transform t = controller.transform.Find("TrucTweaks.HandRay");
        if (t != null) return t.GetComponent<LineRenderer>();
        var go = new GameObject("TrucTweaks.HandRay");
        go.transform.SetParent(controller.transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = line.endWidth = 0.004f;
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null) line.material = new Material(shader);
        line.enabled = false;
        return line;
    }

    /// <summary>
    /// An interact trigger or an item, tagged as LCVR looks for them.
    /// </summary>
    private static bool Interactable(Collider c)
    {
        if (c == null) return false;
        if (c.CompareTag("InteractTrigger")) return c.GetComponent<InteractTrigger>() != null;
        return c.CompareTag("PhysicsProp") && c.GetComponent<GrabbableObject>() != null;
    }

    private static bool IsHeld(Collider c, GrabbableObject held) =>
        held != null && c != null && c.GetComponentInParent<GrabbableObject>() == held;

    private static GrabbableObject Held()
    {
        PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return p == null ? null : p.currentlyHeldObjectServer;
    }
}
