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
    };

    /// <summary>
    /// Replaces the file whole, so the stand-in never reads half of it.
    /// </summary>
    public void Write()
    {
        File.WriteAllText(Path + ".new", Root.ToJsonString());
        File.Move(Path + ".new", Path, true);
    }

    public void Raise(string entry)
    {
        Root["events"]!.AsArray().Add(JsonNode.Parse(entry));
        Write();
    }
}
