namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// The geometry side of a coupler port: where it sits in the piece's own local frame and the
/// direction it opens.
/// </summary>
public readonly record struct PortSpec(Point2 Local, double OutwardHeadingRadians);
