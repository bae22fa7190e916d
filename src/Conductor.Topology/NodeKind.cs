using Conductor.Model;

namespace Conductor.Topology;

/// <summary>The kind of a node of the track graph.</summary>
public enum NodeKind
{
    /// <summary>A place the track ends.</summary>
    Buffer = 0,

    /// <summary>A turnout, whose three ways are alternatives rather than all passable at once.</summary>
    Turnout = 1,

    /// <summary>A joint of two ways, where passage is open in both directions.</summary>
    Junction = 2,

    /// <summary>A node at which a loop closes.</summary>
    Loop = 3,
}
