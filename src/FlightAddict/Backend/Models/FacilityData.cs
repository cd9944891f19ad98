/*
 * Declares the byte layouts that SimConnect facility rows are copied into, with one struct per row
 * type the collector receives: the airport, each runway, and the approach lights, VASI and
 * approach rows. Every struct is sequential with Pack = 1, so fields sit back to back with no
 * padding, and field order and width alone fix each offset.
 */
using System.Runtime.InteropServices;

namespace FlightAddict.Backend.Models;

// The rows of DEF.AIRPORT_FACILITY: each struct has one field per field name of its block in
// SimConnectService.ConfigureAirportFacilityDefinition, in the same order.

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct AirportFacilityData
{
    /// <summary>
    /// ByValTStr with SizeConst stores each string inline as a fixed block of ANSI characters, so
    /// 64 and 8 are byte widths that the definition must match.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string Icao;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string Region;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string CityState;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Country;
    public double AltitudeMeters;
    /// <summary>
    /// These are floats while the altitude above is a double, and a width changed on one side only
    /// would shift every later field.
    /// </summary>
    public float TransitionLevelMeters;
    public float TransitionAltitudeMeters;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RunwayFacilityData
{
    public double AltitudeMeters;
    public float LengthMeters;
    public int Surface;
    public int PrimaryNumber;
    public int PrimaryDesignator;
    public int SecondaryNumber;
    public int SecondaryDesignator;
    public int EdgeLights;
    public int CenterLights;
    public int PrimaryClosed;
    public int SecondaryClosed;
    public int PrimaryLanding;
    public int SecondaryLanding;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ApproachLightsFacilityData
{
    public int System;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VasiFacilityData
{
    public int Type;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ApproachFacilityData
{
    public int Type;
    public int RunwayNumber;
    public int RunwayDesignator;
}
