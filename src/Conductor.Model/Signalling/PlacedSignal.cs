/*
 * Identifies signals by a wrapped integer shown as S plus the number. A placed signal records its
 * position, kind, name and handedness, which defaults to left. Kind sets both the aspect count and
 * the label text.
 */
namespace Conductor.Model;

public enum SignalKind { TwoAspect, ThreeAspect, FourAspect, Semaphore, Shunt }

public readonly record struct SignalId(int Value)
{
    public static SignalId None => new(0);

    public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"S{Value}");
}

public sealed record PlacedSignal(
    SignalId Id,
    TrackPosition Where,
    SignalKind Kind,
    string Name,
    bool LeftHand = true)
{
    public int AspectCount => Kind switch
    {
        SignalKind.TwoAspect => 2,
        SignalKind.ThreeAspect => 3,
        SignalKind.FourAspect => 4,
        SignalKind.Semaphore => 2,
        SignalKind.Shunt => 2,
        _ => 2,
    };

    public string ShortLabel
    {
        get
        {
            var kind = Kind switch
            {
                SignalKind.TwoAspect => "2-aspect",
                SignalKind.ThreeAspect => "3-aspect",
                SignalKind.FourAspect => "4-aspect",
                SignalKind.Semaphore => "semaphore",
                SignalKind.Shunt => "shunt disc",
                _ => "signal",
            };

            // A blank or whitespace name leaves only the kind; name A12 on a FourAspect gives "A12
            // (4-aspect)", with two spaces.
            return string.IsNullOrWhiteSpace(Name) ? kind : $"{Name}  ({kind})";
        }
    }
}
