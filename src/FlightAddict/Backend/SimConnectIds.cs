namespace FlightAddict.Backend;

// Ids that SimConnectService hands to the simulator; replies carry them back.

internal enum REQ
{
    FLIGHT = 0, // OnSimData counts only replies to request 0 as telemetry
    SIM_STATE = 1,
    AIRPORT_FACILITY = 3, // the single-slot lookup; scans take ids from 10000 upward
}

internal enum DEF
{
    FLIGHT,
    AIRPORT_FACILITY,
}

internal enum EVENT
{
    SIM,
    CRASHED,
    PAUSE_EX1,
}
