using System.Runtime.InteropServices;

namespace FlightAddict.Backend.Models;

/// <summary>
/// One sample of DEF.FLIGHT: one field per AddToDataDefinition call in SimConnectService.TryConnect,
/// in the same order and of the same data type.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct FlightData
{
    public double Latitude;
    public double Longitude;
    public double Altitude;
    public double AltitudeAboveGround;
    public double GroundSpeed;
    public int OnGround;
    public int InCloud;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string AtcType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string AtcModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
    public double VerticalSpeed;
    public double Heading;
    public double GForce;
    public double SimulationRate;
    public int IsSlewActive;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string LiveryName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string LiveryFolder;
}
