// Stand-in for the flight simulator behind its SimConnect client library (Windows-only, and not
// served by any registry here). It holds only the types and members that the backend calls. For now
// it behaves as when no simulator runs: the constructor throws, as the real library does then.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING64, STRING256 }

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }

public enum SIMCONNECT_FACILITY_DATA_TYPE { AIRPORT, RUNWAY, APPROACH_LIGHTS, VASI, APPROACH }

public enum SIMCONNECT_FLOW_EVENT { }

public class SIMCONNECT_RECV_SIMOBJECT_DATA
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

public class SIMCONNECT_RECV_FACILITY_DATA
{
    public uint UserRequestId;
    public uint Type;
    public object[] Data = [];
}

public class SIMCONNECT_RECV_FACILITY_DATA_END
{
    public uint RequestId;
}

public class SIMCONNECT_RECV_EXCEPTION
{
    public uint dwException;
    public uint dwSendID;
}

public class SIMCONNECT_RECV_SYSTEM_STATE
{
    public uint dwRequestID;
    public uint dwInteger;
}

public class SIMCONNECT_RECV_EVENT
{
    public uint uEventID;
    public uint dwData;
}

public class SIMCONNECT_RECV_FLOW_EVENT
{
    public SIMCONNECT_FLOW_EVENT FlowEvent;
}

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>? OnRecvSimobjectDataBytype;
    public event Action<SimConnect, SIMCONNECT_RECV_FACILITY_DATA>? OnRecvFacilityData;
    public event Action<SimConnect, SIMCONNECT_RECV_FACILITY_DATA_END>? OnRecvFacilityDataEnd;
    public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event Action<SimConnect, SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event Action<SimConnect, SIMCONNECT_RECV_FLOW_EVENT>? OnRecvFlowEvent;
    public event Action<SimConnect, SIMCONNECT_RECV_SYSTEM_STATE>? OnRecvSystemState;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? eventHandle, uint configIndex)
    {
        // E_FAIL, as the real library throws when no simulator is running.
        throw new COMException("No simulator is running", unchecked((int)0x80004005));
    }

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) { }

    public void RegisterDataDefineStruct<T>(Enum defineId) { }

    public void AddToFacilityDefinition(Enum defineId, string fieldName) { }

    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) { }

    public void RequestDataOnSimObjectType(Enum requestId, Enum defineId, uint radiusMeters, SIMCONNECT_SIMOBJECT_TYPE type) { }

    public void RequestSystemState(Enum requestId, string state) { }

    public void RequestFacilityData(Enum defineId, Enum requestId, string icao, string region) { }

    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) { }

    public void SubscribeToFlowEvent() { }

    public void ReceiveMessage() { }

    public void Dispose() { }
}
