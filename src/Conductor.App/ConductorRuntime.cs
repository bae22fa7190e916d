using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Conductor.Drivers.S2;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Persistence;
using Conductor.Runtime;
using Conductor.S2;
using Conductor.S2.Config;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;
using Conductor.S2.Mqtt;
using Conductor.Simulation;

namespace Conductor.App;

/// <summary>Physical footprint: <see cref="PointBinding"/> maps point wire id → (piece, Channel index).</summary>
public sealed record PointBinding(PieceId Piece, uint WireId, int Channel);

/// <summary>Detector mapping: vPort inPort index → piece.</summary>
public sealed record DetectorBinding(PieceId Piece, int VPort);

/// <summary>
/// Ground truth from the wire: a virtual port that is currently driven,
/// with the sender and the state byte reported for it.
/// </summary>
public sealed record WitnessedVPort(int VPort, uint Sender, byte State);

/// <summary>Options for live commissioning.</summary>
public sealed record CommissionOptions
{
    /// <summary>Boards found on the wire.</summary>
    public required Func<IReadOnlyList<CommissionBoard>> Boards { get; init; }

    /// <summary>Opens a config session for a probed address.</summary>
    public required Func<string, CancellationToken, Task<IWsConfigSession>> Connect { get; init; }

    /// <summary>
    /// The gate. Returns the decision for the named action.
    /// </summary>
    public required Func<string, GateDecision>? Gate { get; init; }
}
