using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Machines.Loading
{
    /// <summary>
    /// A camera position in the station's own (file) coordinates, taking the station's place
    /// and angle into account when it's applied.
    /// </summary>
    internal sealed class View
    {
        public Vector3 Eye;
        public Vector3 Look;
        /// <summary>
        /// 50 degrees is used when a view gives no field of view.
        /// </summary>
        public float Fov = 50f;
    }

    /// <summary>
    /// Where repeat copies of a pooled thing rest, relative to the station.
    ///
    /// Each copy's offset is turned by the spot's yaw before it's added to the spot's position.
    /// </summary>
    internal sealed class Spot
    {
        public string Name = "";
        public Vector3 At;
        public float Yaw;
        public readonly List<Vector3> Copies = [];

        /// <returns>Where copy 'k' sits, and the direction it should face.</returns>
        public (Vector3 At, float Yaw) Copy(int k)
        {
            // A copy entry packs x and z offsets into x and y, and an extra yaw in z.
            Vector3 l = Copies[k];
            // For example, with yaw 90 an offset (1, _, _) ends up about one unit along -z from
            // At.
            Vector3 at = At + Quaternion.Euler(0f, Yaw, 0f) * new Vector3(l.x, 0f, l.y);
            return (at, Yaw + l.z);
        }
    }

    /// <summary>
    /// A funnel on a station that items are put into by hand. <see cref="Scale"/> sizes the
    /// shared dimensions below for this port.
    /// </summary>
    internal sealed class Port
    {
        /// <summary>Height of the bowl's mouth above the port's position.</summary>
        public const float Mouth = 0.067f;

        /// <summary>Height of the bowl's floor above the port's position.</summary>
        public const float Floor = 0.009f;

        /// <summary>Width of the bowl's opening.</summary>
        public const float Bore = 0.037f;

        /// <summary>The lid is at full travel at this angle.</summary>
        public const float OpenAngle = -110f;

        /// <summary>The lid's hinge, in the funnel's own coordinates.</summary>
        public static readonly Vector3 Hinge = new(0f, 0.071f, -0.062f);

        /// <summary>Where the bowl is, in the station's coordinates.</summary>
        public Vector3 At;
        public float Yaw;
        public string Name = "";

        /// <summary>The size ratio applied to the port's dimensions.</summary>
        public float Scale = 1f;
    }

    /// <summary>
    /// Where something arrives at a station by hand.
    ///
    /// Either a position in the station's own coordinates, or a port on the station, in which
    /// case the point is at the funnel's mouth and the rest point at its floor unless
    /// <see cref="Rest"/> is given.
    /// </summary>
    internal sealed class Intake
    {
        public string Name = "";
        public Vector3 At;
        public Port Port;
        public Vector3? Rest;
        public float? Approach;

        public float Clearance = 0.05f;

        public float Tilt = 115f;

        /// <summary>There's always somewhere it goes: the port's mouth, or the loading point itself.</summary>
        public Vector3 Point => Port == null ? At : Port.At + new Vector3(0, Port.Mouth * Port.Scale, 0);

        /// <summary>Where it rests - the given rest point, the port's floor, or the loading point again.</summary>
        public Vector3 RestPoint => Rest ?? (Port == null ? Point : Port.At + new Vector3(0, Port.Floor * Port.Scale, 0));
    }

    /// <summary>
    /// One kind of input the station knows how to take: which items it covers, where they're
    /// staged, where they go in, and how.
    /// </summary>
    internal sealed class InputRule
    {
        public string Name = "";
        /// <summary>
        /// Item ids match regardless of case, like the recipe ids they're checked against.
        /// </summary>
        public readonly HashSet<string> Items = new(System.StringComparer.OrdinalIgnoreCase);
        public float Size = 0.1f;
        public Spot Spot;
        public Intake Intake;
        public LoadMode Mode;
        public bool Keep;
        public bool Liquid;
        public Color Stream = new(0.8f, 0.8f, 0.8f);
        public float? Travel;
        public string Verb = "Load";
        public string Into = "into the machine";
        public View Camera;
    }

    /// <summary>
    /// The stage between loading and starting - the thing the machine is actually there to do.
    ///
    /// <see cref="Part"/> is one of the model's parts and is what's spun while the player holds
    /// the key.
    /// </summary>
    internal sealed class ActionStep
    {
        public string Part = "";
        public Vector3 Axis = Vector3.up;
        public float Speed = 180f;
        public float Seconds = 2f;
        public string Text = "Hold E to mix";
        public View Camera;
    }

    /// <summary>
    /// Where the player presses Start - a point in the station's coordinates, a part of the
    /// model, or an anchor of the model.
    /// </summary>
    internal sealed class StartStep
    {
        public string Part;
        public string Anchor;
        public Vector3? At;
        public View Camera;
    }
}
