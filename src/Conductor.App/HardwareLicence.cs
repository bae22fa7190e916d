namespace Conductor.App;

/// <summary>
/// Decides whether a page whose device is a paid extra is switched on, and says why when it is not.
///
/// The page is locked until the hardware is licensed, and the sentence shown while it is locked
/// depends on whether this PC is registered: a registered customer who simply has not ordered the
/// device must hear exactly that, and not a line about registering. Once licensed, the page waits
/// for the device to be plugged in.
/// </summary>
public static class HardwareLicence
{
    /// <summary>The waiting text shown on a page that is locked for want of a licence.</summary>
    public const string LockedWaitingFor = "No supported device found";

    /// <summary>The shop, without its scheme.</summary>
    public const string Shop = "renlavexcontrollers.co.uk";

    /// <summary>
    /// Any value other than Programmer, including an undefined one, maps to the CAN adaptor.
    /// </summary>
    public static string FeatureOf(HardwareKind kind) => kind == HardwareKind.Programmer ? "programmer" : "can-adaptor";

    public static string NameOf(HardwareKind kind) => kind == HardwareKind.Programmer ? "RenlaVex Programmer" : "RenlaVex CAN Adaptor";

    /// <summary>
    /// The decision. The licence comes first: without one the page is locked whether or not the device
    /// is attached. With one, the page is open once the device is attached and otherwise says what to
    /// plug in.
    /// </summary>
    public static HardwareStanding Decide(HardwareKind kind, bool attached, bool licensed, bool registered, string? email = null)
    {
        // The licence is checked before the device, so an attached but unlicensed device still
        // gives a locked page.
        if (!licensed)
        {
            return new HardwareStanding(
                Available: false,
                WaitingFor: LockedWaitingFor,
                HowToFix: LockedSentence(kind, registered, email),
                Locked: true);
        }

        // Licensed but not there: say what to plug in.
        if (!attached)
        {
            var waiting = kind == HardwareKind.Programmer
                ? "needs the programming lead"
                : "needs the CAN adaptor";
            var sentence = kind == HardwareKind.Programmer
                ? "Plug the board's programming lead into this PC and this becomes available. It is found by itself - there is no port to choose."
                : "Plug the CAN adaptor into this PC and this becomes available. It is the USB adaptor that joins this computer to the layout's wire.";
            // Locked is false here, so this page is told apart from one refused for want of a
            // licence.
            return new HardwareStanding(false, waiting, sentence, Locked: false);
        }

        return HardwareStanding.Open;
    }

    /// <summary>
    /// The locked page's sentence. Two states the customer must be able to tell apart: not registered
    /// ("not switched on") and registered with no order for this device ("no order").
    /// </summary>
    public static string LockedSentence(HardwareKind kind, bool registered, string? email = null)
    {
        var name = NameOf(kind);
        // An unregistered PC gets the registration sentence, and any email passed in is ignored.
        if (!registered)
        {
            return $"This page works with the {name}. Register this PC from the Home screen, using the email " +
                   "address you ordered with, and it switches itself on - there is nothing to type in and nothing to install.";
        }

        // A null, empty or whitespace email is named as "your account".
        var who = string.IsNullOrWhiteSpace(email) ? "your account" : email!;
        return $"This page works with the {name}. We have no order for one against {who}, so it stays switched " +
               $"off. Order one from {Shop} and it switches itself on within a day - or get in touch if you think " +
               "this is wrong, and we will put it right.";
    }
}
