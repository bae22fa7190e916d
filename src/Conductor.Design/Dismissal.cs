namespace Conductor.Design;

/// <summary>
/// One issue the operator has said has been dealt with, and why.
/// </summary>
/// <param name="Key">What is being set aside: a <see cref="DesignIssue"/>'s key.</param>
/// <param name="Reason">Why. Kept so that a handover says so rather than leaving a hole.</param>
public readonly record struct Dismissal(string Key, string Reason);
