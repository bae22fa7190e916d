using System.Diagnostics;
using Conductor.Entitlement;

namespace Conductor.App;

/// <summary>Timed usage events: begun when the work starts, recorded through <see cref="Telemetry"/> with how long it took.</summary>
public static class UsageEvents
{
    public static UsageEvent Begin(string kind, string name, Dictionary<string, string> detail) =>
        new(kind, name, detail, Stopwatch.StartNew());
}

/// <summary>One usage event under way; recorded once it is done or has failed.</summary>
public sealed class UsageEvent(string kind, string name, Dictionary<string, string> detail, Stopwatch clock)
{
    public void Failed(string reason) => Done(reason, []);

    public void Done(string outcome, Dictionary<string, string> more)
    {
        // Copied so the caller's detail is never changed. outcome goes in first, so an "outcome"
        // entry in more overrides it.
        var all = new Dictionary<string, string>(detail) { ["outcome"] = outcome };
        foreach (var (key, value) in more)
        {
            all[key] = value;
        }
        // The clock is never stopped. Each call records again, with the time since Begin, so
        // calling Done twice gives two records.
        Telemetry.Record(kind, name, all, clock.ElapsedMilliseconds);
    }
}
