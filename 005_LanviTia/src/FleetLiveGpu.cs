namespace LanviTia;

/// <summary>Live state of one GPU slot: model, hashrate, temperature, power
/// and accepted/rejected share counts.</summary>
internal sealed record FleetLiveGpu(string Slot, string Model, string Hashrate,
    string Temp, string Power, int Accepted, int Rejected);
