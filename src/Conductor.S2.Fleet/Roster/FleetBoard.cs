using Conductor.S2.Protocol;
using System;

namespace Conductor.S2.Fleet;

/// <summary>
/// One board as the fleet roster knows it: by CAN id, every field optional,
/// and the ones it cannot give left null rather than guessed.
/// </summary>
public sealed class FleetBoard
{
    /// <summary>Offset for boards never seen on CAN, so a key cannot collide
    /// with a real CAN id.</summary>
    public const uint SurrogateKeyBase = 0x4000_0000;

    /// <summary>The CAN id of a board never seen on CAN: 0 names no board.</summary>
    public const uint UnknownCanId = 0;

    /// <summary>
    /// Key is fixed for the row's life. CanId can still be set later, for a board first known by
    /// surrogate key.
    /// </summary>
    internal FleetBoard(uint key, uint canId)
    {
        Key = key;
        CanId = canId;
    }

    /// <summary>CAN id, or a key from <see cref="SurrogateKeyBase"/> up for
    /// boards never seen on CAN.</summary>
    public uint Key { get; }

    public uint CanId { get; internal set; }

    public byte? ProductId { get; internal set; }

    public string? ProductName { get; internal set; }

    public string? Ip { get; internal set; }

    public int? FirmwareMajor { get; internal set; }

    public string? Hostname { get; internal set; }

    public string? Location { get; internal set; }

    public string? Mac { get; internal set; }

    public int? RegState { get; internal set; }

    public bool RegisteredByConsole { get; internal set; }

    public string? Protocol { get; internal set; }

    public string? Layout { get; internal set; }

    public int? BetaBuild { get; internal set; }

    public bool UrgentTelemetry { get; internal set; }

    public BoardSource Source { get; internal set; }

    public TimeSpan LastHeard { get; internal set; }

    // --- verification: facts from the boards, never the console ----

    /// <summary>The board answered <c>/api/status</c> over HTTP.</summary>
    public bool HttpReachable { get; internal set; }

    /// <summary><c>mqtt.connectionState == "connected"</c>, read straight
    /// from the board - not from the console's registry.</summary>
    public bool? MqttConnected { get; internal set; }

    public string? MqttServer { get; internal set; }

    public string? MqttPort { get; internal set; }

    /// <summary>The board's own MQTT counters. Null where the board did not
    /// give one.</summary>
    public long? MqttTx { get; internal set; }

    public long? MqttRx { get; internal set; }

    public long? MqttErrors { get; internal set; }

    public long? MqttReconnects { get; internal set; }

    internal void ApplyAnnounce(Announce announce, TimeSpan at)
    {
        ProductId = announce.ProductId;
        ProductName = S2Products.Describe(announce.ProductId);
        // An announce without an address clears the known one, unlike an MQTT sighting, which
        // keeps it.
        Ip = announce.HasIp ? announce.IpText : null;
        FirmwareMajor = announce.FirmwareMajor;
        // A board already heard on MQTT keeps that fact and becomes CanAndMqtt. Any other source,
        // including Manual or Reported, becomes Can.
        Source = Source is BoardSource.Mqtt or BoardSource.CanAndMqtt
            ? BoardSource.CanAndMqtt
            : BoardSource.Can;
        LastHeard = at;
    }

    /// <param name="ip">The board's own address as the sighting reports it,
    /// or null when it gave none. A given address replaces the one already
    /// known.</param>
    internal void ApplyMqttSighting(
        string hostname,
        string? ip,
        byte? productId,
        int? firmwareMajor,
        string? location,
        TimeSpan at)
    {
        // A sighting is later evidence of the same board name, so it wins.
        Hostname = hostname;
        if (ip is not null)
        {
            Ip = ip;
        }

        // The name is refreshed together with the code, so the two never disagree after a
        // sighting.
        if (productId is { } code)
        {
            ProductId = code;
            ProductName = S2Products.Describe(code);
        }

        if (firmwareMajor is not null)
        {
            FirmwareMajor = firmwareMajor;
        }

        if (location is not null)
        {
            Location = location;
        }

        // Mirrors ApplyAnnounce: an earlier CAN sighting is kept. Manual or Reported becomes Mqtt.
        Source = Source is BoardSource.Can or BoardSource.CanAndMqtt
            ? BoardSource.CanAndMqtt
            : BoardSource.Mqtt;
        LastHeard = at;
    }

    /// <summary>Fill this row's blanks from another picture of the same board,
    /// keeping its own values.</summary>
    internal void Absorb(FleetBoard other)
    {
        // Only nulls are filled, so this row wins every conflict. The two booleans are ORed, so a
        // true on either side survives.
        Hostname ??= other.Hostname;
        Location ??= other.Location;
        Ip ??= other.Ip;
        Mac ??= other.Mac;
        RegState ??= other.RegState;
        RegisteredByConsole |= other.RegisteredByConsole;
        ProductId ??= other.ProductId;
        ProductName ??= other.ProductName;
        FirmwareMajor ??= other.FirmwareMajor;
        Protocol ??= other.Protocol;
        Layout ??= other.Layout;
        BetaBuild ??= other.BetaBuild;
        HttpReachable |= other.HttpReachable;
        MqttConnected ??= other.MqttConnected;
        MqttServer ??= other.MqttServer;
        MqttPort ??= other.MqttPort;
        MqttTx ??= other.MqttTx;
        MqttRx ??= other.MqttRx;
        MqttErrors ??= other.MqttErrors;
        MqttReconnects ??= other.MqttReconnects;

        // Keep the later of the two sightings.
        if (other.LastHeard > LastHeard)
        {
            LastHeard = other.LastHeard;
        }
        // Example: this Can and other Mqtt give CanAndMqtt. A pair with no CAN or MQTT sighting on
        // either side, such as Manual with Reported, comes out Reported.
        var heardBoth = (Absorbed(other) || Absorbed(this)) && (Heard(other) || Heard(this));
        Source = heardBoth ? BoardSource.CanAndMqtt
            : Absorbed(other) || Absorbed(this) ? BoardSource.Can
            : Heard(other) || Heard(this) ? BoardSource.Mqtt
            : BoardSource.Reported;
        return;

        // Absorbed counts CAN sightings and Heard counts MQTT ones. CanAndMqtt satisfies both.
        static bool Absorbed(FleetBoard b) => b.Source is BoardSource.Can or BoardSource.CanAndMqtt;
        static bool Heard(FleetBoard b) => b.Source is BoardSource.Mqtt or BoardSource.CanAndMqtt;
    }
}
