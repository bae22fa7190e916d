/*
 * Four choices of side: none, left, right, or both at once.
 */
namespace Conductor.Model;

public enum RailSide { None, Left, Right, Both }
