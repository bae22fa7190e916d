namespace Conductor.App;

/// <summary>Where a <see cref="FleetSession"/>'s CAN lane has got to. It starts searching.</summary>
public enum FleetSessionState
{
    /// <summary>No adaptor open: looking for a port.</summary>
    Searching,

    /// <summary>An adaptor open on the listening monitor, saying nothing.</summary>
    Listening,

    /// <summary>Open live, asking the layout to introduce itself.</summary>
    Probing,

    /// <summary>Live: boards appear as they answer.</summary>
    Live,
}
