using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// <summary>Pure geometry for loading moves.</summary>
internal static class Moves
{
    /// <summary>Smoothstep easing: starts and ends with zero velocity.</summary>
    public static float Smooth(float t)
    {
        // Expects t in [0,1]. For example, 0.25 gives 0.15625, 0.5 gives 0.5 and 0.75 gives
        // 0.84375.
        return t * t * (3f - 2f * t);
    }

    /// <summary>Where a throat receives an item and how it turns: tilted along the layout's pinned
    /// approach when it gives one, otherwise away from the spot the item comes from.</summary>
    public static (Vector3 point, Quaternion rotation, float azimuthDegrees) PourFrame(Vector3 spotAt, Intake intake)
    {
        Vector3 point = intake.Point;
        Vector3 outward;
        if (intake.Approach is float pinned)
        {
            // Approach is in degrees, measured from +z towards +x: 0 faces +z and 90 faces +x.
            float pinnedRadians = pinned * Mathf.Deg2Rad;
            outward = new Vector3(Mathf.Sin(pinnedRadians), 0f, Mathf.Cos(pinnedRadians));
        }
        else
        {
            outward = point - spotAt;
            outward.y = 0f;
            // When the spot is directly above or below the throat there is no horizontal direction
            // to use, so -z is used instead of normalising a zero vector.
            outward = outward.sqrMagnitude > 1e-12f ? outward.normalized : new Vector3(0f, 0f, -1f);
        }
        float tiltRadians = intake.Tilt * Mathf.Deg2Rad;
        float deg = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg;
        // The tilt is measured from straight up. The default of 115 degrees tips the item's up
        // axis 25 degrees past horizontal towards outward. The yaw then turns it to face the
        // azimuth.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, (Mathf.Cos(tiltRadians) * Vector3.up) + (Mathf.Sin(tiltRadians) * outward)) * Quaternion.Euler(0f, deg, 0f);
        return (point + new Vector3(0f, intake.Clearance, 0f), rotation, deg);
    }

    public static float TravelHeight(InputRule rule, Vector3 spotAt)
    {
        // With no explicit travel, the item rises 0.04 above the higher of the spot and the
        // throat's clearance point. For example, spot y 0.9 and throat y 1.0 with clearance 0.05
        // give 1.09.
        return rule.Travel ?? (Mathf.Max(spotAt.y, rule.Intake.Point.y + rule.Intake.Clearance) + 0.04f);
    }

    /// <summary>World keyframes for a Pour lift: at the spot, up, over the throat (turned towards
    /// its azimuth), and into the tilted pour pose at the throat.</summary>
    public static (Vector3 pos, Quaternion rot)[] PourKeys(InputRule rule, Vector3 spotAt, float spotYaw, float height)
    {
        var frame = PourFrame(spotAt, rule.Intake);
        float travel = TravelHeight(rule, spotAt);
        Quaternion carry = Quaternion.Euler(0f, spotYaw, 0f);
        Quaternion tip = Quaternion.Euler(0f, frame.azimuthDegrees, 0f);
        return
        [
            (spotAt + new Vector3(0f, height, 0f), carry),
            (new Vector3(spotAt.x, travel, spotAt.z) + new Vector3(0f, height, 0f), carry),
            (new Vector3(frame.point.x, travel, frame.point.z) + new Vector3(0f, height, 0f), tip),
            (frame.point, frame.rotation),
        ];
    }

    /// <summary>World keyframes for a Drop lift: at the spot, up, over the throat, then down to the
    /// rest above the deck. The item in hand never tips.</summary>
    public static Vector3[] DropKeys(InputRule rule, Vector3 spotAt)
    {
        float travel = TravelHeight(rule, spotAt);
        Vector3 over = rule.Intake.Point;
        Vector3 rest = rule.Intake.RestPoint;
        return
        [
            spotAt,
            new Vector3(spotAt.x, travel, spotAt.z),
            new Vector3(over.x, travel, over.z),
            new Vector3(over.x, Mathf.Max(over.y, rest.y), over.z),
            rest,
        ];
    }

    /// <summary>What shows of an item on one Drop move, as (scale, clip): <paramref name="leg"/> 0 is the
    /// way down, 1 the way up, 2 holding. A kept item stays whole; otherwise it shrinks away on the way
    /// up, and while holding it is cut by the inlet plane below the mouth.</summary>
    public static (float scale, float clip) DropState(InputRule rule, Vector3 at, int leg, float t)
    {
        if (rule.Keep)
        {
            return (1f, 1f);
        }
        // Scale is 1 on the way down, shrinks linearly to 0 on the way up, and is 0 while holding.
        float scale = leg < 1 ? 1f : (leg == 1 ? 1f - t : 0f);
        Vector3 intake = rule.Intake.Point;
        Vector3 rest = rule.Intake.RestPoint;
        float inletY = intake.y + 0.04f;
        // Clipping applies only while holding, and only below 0.04 above the mouth.
        if (at.y >= inletY || leg < 2)
        {
            return (scale, 1f);
        }
        if (at.y < intake.y - 0.002f)
        {
            // More than 2 mm below the mouth, the item is fully hidden.
            return (scale, 0f);
        }
        // The fraction between rest and inlet, floored at 0.1. For example, intake y 1.0 and rest
        // y 0.9 give an inlet at 1.04. An item at y 1.0 then gets 0.1/0.14, which is about 0.71.
        return (scale, Mathf.Max(0.1f, (at.y - rest.y) / (inletY - rest.y)));
    }
}
