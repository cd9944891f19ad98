// Stand-in for the flight simulator behind its SimConnect client library (Windows-only, and not
// served by any registry here). It holds only the types and members that the backend calls, and
// answers from a scenario: a JSON file whose path is in the environment variable SIMCONNECT_STANDIN
// (see scenario.json beside this file). The file is read anew at each ReceiveMessage. No file means
// that no simulator is running.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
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

    private readonly string scenarioPath = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN") ?? "";
    // Replies wait here until ReceiveMessage raises them on the caller's thread.
    private readonly ConcurrentQueue<Action<JsonElement>> replies = new();
    private readonly Dictionary<uint, List<string>> dataDefinitions = [];
    private readonly Dictionary<uint, Type> dataStructs = [];
    private readonly Dictionary<uint, List<string>> facilityDefinitions = [];
    private readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> facilityStructs = [];
    private readonly Dictionary<string, uint> systemEvents = [];
    private bool flowSubscribed;
    private int eventsSeen;
    private bool closed;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? eventHandle, uint configIndex)
    {
        // Entries already in "events" are past; only those added after the connection opened are raised.
        eventsSeen = Events(ReadScenario()).Count;
    }

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) =>
        (dataDefinitions.TryGetValue(Id(defineId), out var names) ? names : dataDefinitions[Id(defineId)] = []).Add(datumName);

    public void RegisterDataDefineStruct<T>(Enum defineId) => dataStructs[Id(defineId)] = typeof(T);

    public void AddToFacilityDefinition(Enum defineId, string fieldName) =>
        (facilityDefinitions.TryGetValue(Id(defineId), out var entries) ? entries : facilityDefinitions[Id(defineId)] = []).Add(fieldName);

    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) => facilityStructs[type] = typeof(T);

    /// <summary>
    /// Answers with the definition's struct filled from "simvars"; no "simvars", no answer.
    /// </summary>
    public void RequestDataOnSimObjectType(Enum requestId, Enum defineId, uint radiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
    {
        var (request, definition) = (Id(requestId), Id(defineId));
        replies.Enqueue(scenario =>
        {
            if (scenario.TryGetProperty("simvars", out var simvars))
                OnRecvSimobjectDataBytype?.Invoke(this, new()
                {
                    dwRequestID = request,
                    dwData = [Fill(dataStructs[definition], dataDefinitions[definition], simvars)],
                });
        });
    }

    /// <summary>
    /// Answers with "systemState"[state]; no answer where that is absent.
    /// </summary>
    public void RequestSystemState(Enum requestId, string state)
    {
        var request = Id(requestId);
        replies.Enqueue(scenario =>
        {
            if (scenario.TryGetProperty("systemState", out var states) && states.TryGetProperty(state, out var value))
                OnRecvSystemState?.Invoke(this, new() { dwRequestID = request, dwInteger = value.GetUInt32() });
        });
    }

    /// <summary>
    /// Answers with one row for each block of the definition, depth first, filled from
    /// "facilities"[icao], then with the end of the data; an ICAO that the file lacks gets no answer.
    /// </summary>
    public void RequestFacilityData(Enum defineId, Enum requestId, string icao, string region)
    {
        var (definition, request) = (Id(defineId), Id(requestId));
        replies.Enqueue(scenario =>
        {
            if (!scenario.TryGetProperty("facilities", out var facilities) || !facilities.TryGetProperty(icao, out var facility))
                return;
            var at = 0;
            SendRows(request, ReadBlock(facilityDefinitions[definition], ref at), facility);
            OnRecvFacilityDataEnd?.Invoke(this, new() { RequestId = request });
        });
    }

    private sealed record Block(string Name, List<string> Fields, List<Block> Children);

    /// <summary>
    /// Reads the block that opens at entries[at], up to its CLOSE entry, and moves at past it.
    /// </summary>
    private static Block ReadBlock(List<string> entries, ref int at)
    {
        var block = new Block(entries[at++]["OPEN ".Length..], [], []);
        while (!entries[at].StartsWith("CLOSE "))
        {
            if (entries[at].StartsWith("OPEN ")) block.Children.Add(ReadBlock(entries, ref at));
            else block.Fields.Add(entries[at++]);
        }
        at++;
        return block;
    }

    /// <summary>
    /// A value that is an array gives a row for each element, any other value exactly one row;
    /// each row is followed by the rows of its child blocks. A block's name ends in its type's name.
    /// </summary>
    private void SendRows(uint request, Block block, JsonElement value)
    {
        var type = Enum.GetValues<SIMCONNECT_FACILITY_DATA_TYPE>().First(t => block.Name.EndsWith(t.ToString()));
        foreach (var element in value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : [value])
        {
            OnRecvFacilityData?.Invoke(this, new()
            {
                UserRequestId = request,
                Type = (uint)type,
                Data = [Fill(facilityStructs[type], block.Fields, element)],
            });
            foreach (var child in block.Children)
                SendRows(request, child, element.ValueKind == JsonValueKind.Object && element.TryGetProperty(child.Name, out var childValue) ? childValue : default);
        }
    }

    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) => systemEvents[systemEventName] = Id(eventId);

    public void SubscribeToFlowEvent() => flowSubscribed = true;

    /// <summary>
    /// Raises the replies queued so far, then each entry added to "events" since the last call.
    /// </summary>
    public void ReceiveMessage()
    {
        var scenario = ReadScenario();
        while (replies.TryDequeue(out var reply)) reply(scenario);
        var events = Events(scenario);
        var added = events.Skip(eventsSeen).ToList();
        eventsSeen = events.Count;
        foreach (var entry in added)
        {
            if (entry.TryGetProperty("name", out var name) && systemEvents.TryGetValue(name.GetString()!, out var eventId))
                OnRecvEvent?.Invoke(this, new() { uEventID = eventId, dwData = entry.TryGetProperty("data", out var data) ? data.GetUInt32() : 0 });
            else if (entry.TryGetProperty("flow", out var flow) && flowSubscribed)
                OnRecvFlowEvent?.Invoke(this, new() { FlowEvent = (SIMCONNECT_FLOW_EVENT)flow.GetInt32() });
            else if (entry.TryGetProperty("exception", out var exception))
                OnRecvException?.Invoke(this, new() { dwException = exception.GetUInt32() });
        }
    }

    public void Dispose()
    {
        closed = true;
        replies.Clear();
    }

    private JsonElement ReadScenario()
    {
        try
        {
            if (!closed) return JsonDocument.Parse(File.ReadAllText(scenarioPath)).RootElement;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { }
        // E_FAIL, as the real library throws when no simulator is running or it has closed.
        throw new COMException("No simulator is running", unchecked((int)0x80004005));
    }

    private static List<JsonElement> Events(JsonElement scenario) =>
        scenario.TryGetProperty("events", out var events) ? events.EnumerateArray().ToList() : [];

    /// <summary>
    /// A T whose fields take, in declaration order, the named values in the order of names: numbers
    /// as the field's number type, strings as strings; a name that values lacks gives 0 or "".
    /// </summary>
    private static object Fill(Type type, List<string> names, JsonElement values)
    {
        var row = Activator.CreateInstance(type)!;
        var fields = type.GetFields();
        for (var i = 0; i < fields.Length && i < names.Count; i++)
        {
            JsonElement value = default;
            var found = values.ValueKind == JsonValueKind.Object && values.TryGetProperty(names[i], out value);
            fields[i].SetValue(row, fields[i].FieldType == typeof(string)
                ? found ? value.GetString() : ""
                : Convert.ChangeType(found ? value.GetDouble() : 0, fields[i].FieldType));
        }
        return row;
    }

    private static uint Id(Enum id) => Convert.ToUInt32(id);
}
