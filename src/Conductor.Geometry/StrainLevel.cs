namespace Conductor.Geometry;

/// <summary>How much a joint is giving, in order of severity: see <see cref="JointStrain.Classify"/>.</summary>
public enum StrainLevel { None, Minor, Major }
