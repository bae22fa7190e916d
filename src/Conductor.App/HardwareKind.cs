namespace Conductor.App;

/// <summary>The paid-extra devices a page can depend on (see <see cref="HardwareLicence"/>).</summary>
public enum HardwareKind
{
    /// <summary>The RenlaVex Programmer (feature "programmer").</summary>
    Programmer,

    /// <summary>The RenlaVex CAN Adaptor (feature "can-adaptor").</summary>
    CanAdaptor,
}
