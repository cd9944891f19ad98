using System.Text.Json.Nodes;

namespace FlightAddict.Tests;

/// <summary>
/// A scenario for the simulator stand-in, in the test's own folder.
/// </summary>
internal sealed class ScenarioFile(string folder)
{
    public string Path { get; } = System.IO.Path.Combine(folder, "scenario.json");

    public JsonObject Root { get; } = new()
    {
        ["simvars"] = new JsonObject { ["PLANE LATITUDE"] = 47.449, ["TITLE"] = "Test Plane", ["SIM ON GROUND"] = 1 },
        ["systemState"] = new JsonObject { ["Sim"] = 1 },
        ["events"] = new JsonArray(),
        ["facilities"] = JsonNode.Parse("""
            {
              "KSEA": {
                "NAME64": "Seattle-Tacoma Intl", "ICAO": "KSEA", "CITY_STATE": "Seattle, WA", "COUNTRY": "United States",
                "ALTITUDE": 131.4, "TRANSITION_LEVEL": 0, "TRANSITION_ALTITUDE": 5486.4,
                "RUNWAY": [{
                  "LENGTH": 3627, "SURFACE": 4, "PRIMARY_NUMBER": 16, "PRIMARY_DESIGNATOR": 1, "SECONDARY_NUMBER": 34,
                  "SECONDARY_DESIGNATOR": 2, "PRIMARY_LANDING": 1, "SECONDARY_LANDING": 1,
                  "PRIMARY_APPROACH_LIGHTS": { "SYSTEM": 7 }, "PRIMARY_LEFT_VASI": { "TYPE": 8 }, "PRIMARY_RIGHT_VASI": { "TYPE": 7 },
                  "SECONDARY_APPROACH_LIGHTS": { "SYSTEM": 3 }, "SECONDARY_LEFT_VASI": { "TYPE": 8 }
                }],
                "APPROACH": [{ "TYPE": 4, "RUNWAY_NUMBER": 16, "RUNWAY_DESIGNATOR": 1 }]
              },
              "KBFI": { "NAME64": "Boeing Field", "ICAO": "KBFI", "RUNWAY": [{ "SURFACE": 0, "PRIMARY_CLOSED": 1, "PRIMARY_LANDING": 1 }] }
            }
            """),
    };

    /// <summary>
    /// Replaces the file whole, so the stand-in never reads half of it.
    /// </summary>
    public void Write()
    {
        // The .new file sits beside the target in the same folder, and passing true lets Move
        // overwrite the existing scenario.
        File.WriteAllText(Path + ".new", Root.ToJsonString());
        File.Move(Path + ".new", Path, true);
    }

    public void Raise(string entry)
    {
        // Events are never removed, so each write carries every event raised so far.
        Root["events"]!.AsArray().Add(JsonNode.Parse(entry));
        Write();
    }
}
