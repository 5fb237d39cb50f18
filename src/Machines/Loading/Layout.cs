/*
 * Turns one JSON layout document into named ports, spots and intakes, then input rules that refer
 * to them by name, plus an optional action and start step. The parse order matters: ports come
 * before intakes and spots and intakes before inputs, because later sections look earlier ones up.
 * An unknown name throws KeyNotFoundException. The model, camera, spots, intakes and inputs keys
 * are required; ports, action and start may be left out. When two entries share a name, the later
 * one replaces the earlier one in its dictionary.
 */
using System.Text.Json;
using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// <summary>A parsed loading layout.</summary>
internal sealed class Layout
{
    public string Model = "";
    public View Camera = new();
    public readonly Dictionary<string, Port> Ports = new();
    public readonly Dictionary<string, Spot> Spots = new();
    public readonly Dictionary<string, Intake> Intakes = new();
    public readonly List<InputRule> Inputs = new();
    public ActionStep? Action;
    public StartStep? Start;

    /// <summary>Parse a layout document. Throws on malformed structure.</summary>
    public static Layout Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // GetProperty throws when "model" or "camera" is missing, and so does any other required
        // key below.
        Layout layout = new() { Model = root.GetProperty("model").GetString() ?? "", Camera = ParseView(root.GetProperty("camera")) };

        if (root.TryGetProperty("ports", out JsonElement ports))
        {
            foreach (JsonElement port in ports.EnumerateArray())
            {
                Port made = new()
                {
                    Name = port.GetProperty("name").GetString() ?? "",
                    At = V3(port.GetProperty("at")),
                    Yaw = Num(port, "yaw", 0f),
                    Scale = Num(port, "scale", 1f),
                };
                // A repeated port name keeps the last entry.
                layout.Ports[made.Name] = made;
            }
        }

        foreach (JsonProperty sp in root.GetProperty("spots").EnumerateObject())
        {
            Spot spot = new() { Name = sp.Name, At = V3(sp.Value.GetProperty("at")), Yaw = Num(sp.Value, "yaw", 0f) };
            if (sp.Value.TryGetProperty("copies", out JsonElement copies))
            {
                foreach (JsonElement copy in copies.EnumerateArray())
                {
                    spot.Copies.Add(V3(copy));
                }
            }
            // Copies is never empty: a spot without copies gets a single zero vector.
            if (spot.Copies.Count == 0)
            {
                spot.Copies.Add(Vector3.zero);
            }
            layout.Spots[spot.Name] = spot;
        }

        foreach (JsonProperty ip in root.GetProperty("intakes").EnumerateObject())
        {
            JsonElement it = ip.Value;
            Intake intake = new() { Name = ip.Name, Clearance = Num(it, "clearance", 0.05f), Tilt = Num(it, "tilt", 115f) };
            // When "port" is given, "at" is not read at all. When neither key is given,
            // GetProperty throws.
            if (it.TryGetProperty("port", out JsonElement pt))
            {
                intake.Port = layout.Ports[pt.GetString() ?? ""];
            }
            else
            {
                intake.At = V3(it.GetProperty("at"));
            }
            if (it.TryGetProperty("rest", out JsonElement rest))
            {
                intake.Rest = V3(rest);
            }
            // Approach stays null when absent, and PourFrame then takes the direction from the
            // spot instead.
            if (it.TryGetProperty("approach", out JsonElement appr))
            {
                intake.Approach = appr.GetSingle();
            }
            layout.Intakes[intake.Name] = intake;
        }

        foreach (JsonElement inp in root.GetProperty("inputs").EnumerateArray())
        {
            InputRule rule = new()
            {
                Name = inp.GetProperty("name").GetString() ?? "",
                Spot = layout.Spots[inp.GetProperty("spot").GetString() ?? ""],
                Intake = layout.Intakes[inp.GetProperty("intake").GetString() ?? ""],
                Size = Num(inp, "size", 0.1f),
                Keep = inp.TryGetProperty("keep", out JsonElement kp) && kp.GetBoolean(),
                Liquid = inp.TryGetProperty("liquid", out JsonElement lq) && lq.GetBoolean(),
                Verb = Text(inp, "verb", "Load"),
                Into = Text(inp, "into", "into the machine"),
            };
            foreach (JsonElement item in inp.GetProperty("items").EnumerateArray())
            {
                rule.Items.Add(item.GetString() ?? "");
            }
            // Any mode other than "drop" or "feed", including a misspelt one, falls back to Pour.
            rule.Mode = (Text(inp, "mode", "pour")) switch
            {
                "drop" => LoadMode.Drop,
                "feed" => LoadMode.Feed,
                _ => LoadMode.Pour,
            };
            if (inp.TryGetProperty("stream", out JsonElement stream))
            {
                Vector3 color = V3(stream);
                // The three-component Color constructor sets alpha to 1.
                rule.Stream = new Color(color.x, color.y, color.z);
            }
            if (inp.TryGetProperty("travel", out JsonElement travel))
            {
                // Travel stays null when absent, and TravelHeight then derives the height from the
                // spot and intake.
                rule.Travel = travel.GetSingle();
            }
            if (inp.TryGetProperty("camera", out JsonElement cam))
            {
                rule.Camera = ParseView(cam);
            }
            layout.Inputs.Add(rule);
        }

        if (root.TryGetProperty("action", out JsonElement action))
        {
            layout.Action = new ActionStep
            {
                Part = action.GetProperty("part").GetString() ?? "",
                Axis = action.TryGetProperty("axis", out JsonElement ax) ? V3(ax) : Vector3.up,
                Speed = Num(action, "speed", 180f),
                Seconds = Num(action, "seconds", 2f),
                Text = Text(action, "text", "Hold E to mix"),
                Camera = action.TryGetProperty("camera", out JsonElement cam) ? ParseView(cam) : null,
            };
        }

        if (root.TryGetProperty("start", out JsonElement start))
        {
            // Each start field stays null when its key is absent.
            layout.Start = new StartStep
            {
                Anchor = start.TryGetProperty("anchor", out JsonElement an) ? an.GetString() : null,
                Part = start.TryGetProperty("part", out JsonElement p) ? p.GetString() : null,
                At = start.TryGetProperty("at", out JsonElement pAt) ? V3(pAt) : null,
                Camera = start.TryGetProperty("camera", out JsonElement cam) ? ParseView(cam) : null,
            };
        }
        return layout;
    }

    private static View ParseView(JsonElement e)
    {
        return new View { Eye = V3(e.GetProperty("eye")), Look = V3(e.GetProperty("look")), Fov = Num(e, "fov", 50f) };
    }

    /// <summary>
    /// Reads the first three array elements and ignores any more; throws if there are fewer than
    /// three.
    /// </summary>
    private static Vector3 V3(JsonElement e) { return new Vector3(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle()); }
    /// <summary>
    /// A key that is present but not a number makes GetSingle throw instead of using the fallback.
    /// </summary>
    private static float Num(JsonElement e, string name, float fallback) { return e.TryGetProperty(name, out JsonElement v) ? v.GetSingle() : fallback; }
    /// <summary>
    /// An explicit JSON null gives the fallback, because GetString returns null for it.
    /// </summary>
    private static string Text(JsonElement e, string name, string fallback) { return e.TryGetProperty(name, out JsonElement v) ? v.GetString() ?? fallback : fallback; }
}
