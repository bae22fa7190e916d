namespace Conductor.Ui.Editors.Rendering;

// One signalling-equipment symbol on the overlay sheet, resolved to a sheet position
// with its mast foot and heading.
//
// Aspects is the head's aspect count. Semaphore is true for a mechanical blade signal.
// Label is the head's short name. Selected marks the head as selected.
public readonly record struct OverlaySignal(
    Avalonia.Point At,
    Avalonia.Point Foot,
    double HeadingRadians,
    int Aspects,
    bool Semaphore,
    string Label,
    bool Selected);

// One cut on the overlay sheet: its position, its heading, whether it applies to both
// sides, and whether it is selected.
public readonly record struct OverlayCut(Avalonia.Point At, double HeadingRadians, bool Both, bool Selected);
