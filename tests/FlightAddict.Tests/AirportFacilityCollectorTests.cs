/*
 * Feeds AirportFacilityCollector rows in the order SimConnect would deliver them and checks the
 * JSON that ToPayload serializes to. Child rows are attributed by position: each approach-lights
 * or VASI row fills the next slot of the runway added last, and the payload turns the raw codes
 * into text.
 */
using System.Text.Json;
using FlightAddict.Backend;
using FlightAddict.Backend.Models;
using Microsoft.FlightSimulator.SimConnect;
using Xunit;

namespace FlightAddict.Tests;

public sealed class AirportFacilityCollectorTests
{
    private static JsonElement Payload(AirportFacilityCollector collector) => JsonSerializer.SerializeToElement(collector.ToPayload());

    private static void AddRunwayChildren(AirportFacilityCollector collector, params int[] codes)
    {
        // Lights at slots 0 and 3, VASI at the others, as the definition orders them.
        for (var slot = 0; slot < codes.Length; slot++)
        {
            // slot % 3 == 0 picks slots 0 and 3, so with six codes slots 0 to 2 go to the primary
            // end (lights, then two VASI) and slots 3 to 5 go to the secondary end.
            if (slot % 3 == 0) collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH_LIGHTS, new ApproachLightsFacilityData { System = codes[slot] });
            else collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.VASI, new VasiFacilityData { Type = codes[slot] });
        }
    }

    [Fact]
    public void ChildRowsFillTheSlotsOfTheRunwayBeforeThem()
    {
        var collector = new AirportFacilityCollector("r1", "KXYZ");
        // A child row with no runway before it has no owner.
        AddRunwayChildren(collector, 3);
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new RunwayFacilityData { PrimaryDesignator = 3, SecondaryDesignator = 7 });
        AddRunwayChildren(collector, 2, 7, 8, 1, 9, 0);
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new RunwayFacilityData { PrimaryDesignator = 0 });
        AddRunwayChildren(collector, 11);

        var payload = Payload(collector);
        // Ten rows were added, counting the orphan, so DataMessageCount counts every Add whether
        // or not a runway takes the row.
        Assert.Equal(10, collector.DataMessageCount);
        Assert.Equal("KXYZ", payload.GetProperty("icao").GetString());
        // No AIRPORT row arrived, so hasAirport is false, and icao still comes from the
        // constructor.
        Assert.False(payload.GetProperty("hasAirport").GetBoolean());
        var runways = payload.GetProperty("runways").EnumerateArray().ToList();
        var (primary, secondary) = (runways[0].GetProperty("primary"), runways[0].GetProperty("secondary"));
        // Traced: designator 3 reads C, lights 2 read MALSF, and VASI 7 and 8 read PAPI 2 / PAPI
        // 4, joined in slot order.
        Assert.Equal(["C", "MALSF", "PAPI 2 / PAPI 4"], new[] { "designator", "approachLights", "vasi" }.Select(p => primary.GetProperty(p).GetString()));
        // Designator 7 has no letter and gives null, lights 1 read ODALS, and VASI 9 and 0 give
        // Tri-color / None.
        Assert.Equal([null, "ODALS", "Tri-color / None"], new[] { "designator", "approachLights", "vasi" }.Select(p => secondary.GetProperty(p).GetString()));
        Assert.Equal("MALS", runways[1].GetProperty("primary").GetProperty("approachLights").GetString());
        // The second runway took only the trailing lights code 11, and its designator 0 also maps
        // to null.
        Assert.Null(runways[1].GetProperty("primary").GetProperty("designator").GetString());
    }

    [Fact]
    public void AnOperationalRunwayHasAnOpenEndThatAllowsLanding()
    {
        var collector = new AirportFacilityCollector("r1", "KXYZ");
        // A blank name and a negative transition level both come out as null, and the padded ICAO
        // still reads KXYZ.
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT, new AirportFacilityData { Name = " ", Icao = " KXYZ ", TransitionLevelMeters = -1 });
        // This runway's landing end is closed, and the next one has an open end that allows no
        // landing, so neither counts.
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new RunwayFacilityData { PrimaryLanding = 1, PrimaryClosed = 1 });
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new RunwayFacilityData { SecondaryClosed = 0, SecondaryLanding = 0 });
        var payload = Payload(collector);
        Assert.False(payload.GetProperty("hasOperationalRunway").GetBoolean());
        Assert.Equal("KXYZ", payload.GetProperty("icao").GetString());
        Assert.Equal(JsonValueKind.Null, payload.GetProperty("name").ValueKind);
        Assert.Equal(JsonValueKind.Null, payload.GetProperty("transitionLevelMeters").ValueKind);

        // One open end that allows landing is enough to make the airport operational.
        collector.Add(SIMCONNECT_FACILITY_DATA_TYPE.RUNWAY, new RunwayFacilityData { SecondaryLanding = 1 });
        Assert.True(Payload(collector).GetProperty("hasOperationalRunway").GetBoolean());
    }
}
