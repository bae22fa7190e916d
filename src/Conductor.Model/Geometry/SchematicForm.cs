/*
 * Chooses between the two schematic shapes: a line or a turnout.
 */
namespace Conductor.Model;

public enum SchematicForm { Line, Turnout }
