/*
 * Assembles one airport's facility data, arriving as a stream of typed SimConnect records, into a
 * response object for clients. Add is called once per record: an airport record is kept whole,
 * each runway record starts a new runway entry and resets a child counter, and the approach-light
 * and VASI records that follow are placed on that runway's ends by their position in the sequence.
 * Approach records are appended on their own, not tied to a runway. ToPayload then builds the
 * success shape from whatever has arrived, while Failure builds the error shape without any
 * collector state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FlightAddict.Backend.Models;
using Microsoft.FlightSimulator.SimConnect;

namespace FlightAddict.Backend;

internal sealed class AirportFacilityCollector
{
    internal string ClientRequestId { get; }
    internal string Icao { get; }
    internal DateTime DeadlineUtc { get; }
    /// <summary>
    /// Incremented on every Add call, including record types the switch ignores.
    /// </summary>
    internal int DataMessageCount { get; private set; }

    private readonly List<RunwayPayload> runways = new();
    private readonly List<ApproachPayload> approaches = new();
    private AirportFacilityData? airport;
    /// <summary>
    /// Runway that the following approach-light and VASI records attach to; null until the first
    /// runway record, so such records arriving before any runway are dropped.
    /// </summary>
    private RunwayPayload? currentRunway;
    /// <summary>
    /// Position of the next light or VASI record after the current runway; both kinds share it, so
    /// each record uses up one slot whichever type it is.
    /// </summary>
    private int runwayChildIndex;

    internal AirportFacilityCollector(string clientRequestId, string icao, TimeSpan? timeout = null)
    {
        ClientRequestId = clientRequestId;
        Icao = icao;
        // Without a timeout, the deadline is 45 seconds after construction.
        DeadlineUtc = DateTime.UtcNow.Add(timeout ?? TimeSpan.FromSeconds(45));
    }

    /// <summary>
    /// data must be the struct matching type, otherwise the cast throws InvalidCastException;
    /// unlisted types only bump the counter.
    /// </summary>
    internal void Add(SIMCONNECT_FACILITY_DATA_TYPE type, object data)
    {
        DataMessageCount++;
        switch (type)
        {
            case SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT:
                airport = (AirportFacilityData)data;
                break;
            case SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY:
                {
                    var runway = (RunwayFacilityData)data;
                    currentRunway = FromRunway(runway);
                    runways.Add(currentRunway);
                    // Resetting here makes the slot numbering relative to each runway.
                    runwayChildIndex = 0;
                    break;
                }
            case SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LIGHTS:
                // The post-increment passes the current slot and then advances it; e.g. after a
                // runway, records lights, VASI, VASI, lights fill slots 0, 1, 2, 3.
                if (currentRunway != null)
                    SetApproachLights(currentRunway, runwayChildIndex++,
                        LightSystem(((ApproachLightsFacilityData)data).System));
                break;
            case SIMCONNECT_FACILITY_DATA_TYPE.VASI:
                if (currentRunway != null)
                    SetVasi(currentRunway, runwayChildIndex++,
                        VasiType(((VasiFacilityData)data).Type));
                break;
            case SIMCONNECT_FACILITY_DATA_TYPE.APPROACH:
                {
                    var approach = (ApproachFacilityData)data;
                    approaches.Add(new ApproachPayload
                    {
                        type = ApproachType(approach.Type),
                        runwayNumber = approach.RunwayNumber,
                        runwayDesignator = Designator(approach.RunwayDesignator),
                    });
                    break;
                }
        }
    }

    /// <summary>
    /// found is always true here; hasOperationalRunway is true when any runway has at least one end
    /// that allows landing and is not closed. Without an airport record, icao falls back to the
    /// requested code and the other airport fields are null.
    /// </summary>
    internal object ToPayload()
    {
        return new
        {
            requestId = ClientRequestId,
            found = true,
            hasAirport = airport != null,
            hasRunways = runways.Count > 0,
            hasOperationalRunway = runways.Any(r =>
                (r.primary.landingAllowed && !r.primary.closed) ||
                (r.secondary.landingAllowed && !r.secondary.closed)),
            icao = airport?.Icao?.Trim() ?? Icao,
            name = EmptyToNull(airport?.Name),
            region = EmptyToNull(airport?.Region),
            cityState = EmptyToNull(airport?.CityState),
            country = EmptyToNull(airport?.Country),
            altitudeMeters = airport?.AltitudeMeters,
            transitionLevelMeters = PositiveOrNull(airport?.TransitionLevelMeters),
            transitionAltitudeMeters = PositiveOrNull(airport?.TransitionAltitudeMeters),
            runways,
            approaches,
        };
    }

    internal static object Failure(string requestId, string reason) => new
    {
        requestId,
        found = false,
        reason,
    };

    /// <summary>
    /// Nonzero flags count as true; codes the mapping helpers don't list fall to their defaults.
    /// </summary>
    private static RunwayPayload FromRunway(RunwayFacilityData runway) => new()
    {
        surface = Surface(runway.Surface),
        lengthMeters = runway.LengthMeters,
        elevationMeters = runway.AltitudeMeters,
        edgeLights = LightIntensity(runway.EdgeLights),
        centerlineLights = LightIntensity(runway.CenterLights),
        primary = new RunwayEndPayload
        {
            number = runway.PrimaryNumber,
            designator = Designator(runway.PrimaryDesignator),
            closed = runway.PrimaryClosed != 0,
            landingAllowed = runway.PrimaryLanding != 0,
        },
        secondary = new RunwayEndPayload
        {
            number = runway.SecondaryNumber,
            designator = Designator(runway.SecondaryDesignator),
            closed = runway.SecondaryClosed != 0,
            landingAllowed = runway.SecondaryLanding != 0,
        },
    };

    /// <summary>
    /// Only slot 0 (primary end) and slot 3 (secondary end) take approach lights; a lights record
    /// in any other slot is ignored but still used up its slot.
    /// </summary>
    private static void SetApproachLights(RunwayPayload runway, int index, string value)
    {
        switch (index)
        {
            case 0:
                runway.primary.approachLights = value;
                break;
            case 3:
                runway.secondary.approachLights = value;
                break;
        }
    }

    private static void SetVasi(RunwayPayload runway, int index, string value)
    {
        // SimConnect emits primary then non-primary VASI rows on each side.
        switch (index)
        {
            // Slots 1 and 4 overwrite and slots 2 and 5 append, so a primary PAPI 4 followed by a
            // VASI 2-1 gives "PAPI 4 / VASI 2-1"; slots past 5 are dropped.
            case 1:
                runway.primary.vasi = value;
                break;
            case 2:
                runway.primary.vasi = Combine(runway.primary.vasi, value);
                break;
            case 4:
                runway.secondary.vasi = value;
                break;
            case 5:
                runway.secondary.vasi = Combine(runway.secondary.vasi, value);
                break;
        }
    }

    /// <summary>
    /// If the first slot for that end was never filled, prior is null and value stands alone.
    /// </summary>
    private static string? Combine(string? prior, string value) =>
        prior is null ? value : prior + " / " + value;

    /// <summary>
    /// Whitespace-only strings become null; others are trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Null, zero and negative values all become null.
    /// </summary>
    private static float? PositiveOrNull(float? value) =>
        value is > 0 ? value : null;

    /// <summary>
    /// Codes outside 1 to 6 yield null, leaving the designator unset.
    /// </summary>
    private static string? Designator(int value) => value switch
    {
        1 => "L",
        2 => "R",
        3 => "C",
        4 => "W",
        5 => "A",
        6 => "B",
        _ => null,
    };

    /// <summary>
    /// Unlisted codes map to an empty string rather than null.
    /// </summary>
    private static string ApproachType(int value) => value switch
    {
        1 => "GPS",
        2 => "VOR",
        3 => "NDB",
        4 => "ILS",
        5 => "LOC",
        6 => "SDF",
        7 => "LDA",
        8 => "VOR/DME",
        9 => "NDB/DME",
        10 => "RNAV",
        11 => "LOC BC",
        _ => "",
    };

    /// <summary>
    /// Any code other than 1 to 3, including 0, reads as None.
    /// </summary>
    private static string LightIntensity(int value) => value switch
    {
        1 => "Low",
        2 => "Medium",
        3 => "High",
        _ => "None",
    };

    private static string LightSystem(int value) => value switch
    {
        1 => "ODALS",
        2 => "MALSF",
        3 => "MALSR",
        4 => "SSALF",
        5 => "SSALR",
        6 => "ALSF-1",
        7 => "ALSF-2",
        8 => "RAIL",
        9 => "Calvert",
        10 => "Calvert II",
        11 => "MALS",
        12 => "SALS",
        13 => "SALSF",
        14 => "SSALS",
        _ => "None",
    };

    /// <summary>
    /// Code 12 is not listed, so it maps to None like any other unlisted code.
    /// </summary>
    private static string VasiType(int value) => value switch
    {
        1 => "VASI 2-1",
        2 => "VASI 2-2",
        3 => "VASI 2-3",
        4 => "VASI 3-1",
        5 => "VASI 3-2",
        6 => "VASI 3-3",
        7 => "PAPI 2",
        8 => "PAPI 4",
        9 => "Tri-color",
        10 => "PVASI",
        11 => "TVASI",
        13 => "APAP",
        _ => "None",
    };

    /// <summary>
    /// Unlisted surface codes read as Unknown, the same value RunwayPayload starts with.
    /// </summary>
    private static string Surface(int value) => value switch
    {
        0 => "Concrete",
        1 => "Grass",
        4 => "Asphalt",
        12 => "Dirt",
        14 => "Gravel",
        21 => "Sand",
        23 => "Tarmac",
        27 => "Water",
        _ => "Unknown",
    };
}

internal sealed class RunwayPayload
{
    public string surface { get; set; } = "Unknown";
    public float lengthMeters { get; set; }
    public double elevationMeters { get; set; }
    public string edgeLights { get; set; } = "None";
    public string centerlineLights { get; set; } = "None";
    /// <summary>
    /// Both ends start as non-null objects, and FromRunway always sets them, so slot setters and
    /// landing checks can use them directly.
    /// </summary>
    public RunwayEndPayload primary { get; set; } = new();
    public RunwayEndPayload secondary { get; set; } = new();
}

internal sealed class RunwayEndPayload
{
    public int number { get; set; }
    public string? designator { get; set; }
    public bool landingAllowed { get; set; }
    public bool closed { get; set; }
    /// <summary>
    /// These stay null unless a record arrived in the matching slot for this end.
    /// </summary>
    public string? approachLights { get; set; }
    public string? vasi { get; set; }
}

internal sealed class ApproachPayload
{
    public string type { get; set; } = "";
    public int runwayNumber { get; set; }
    public string? runwayDesignator { get; set; }
}
