using Conductor.Entitlement;
using Conductor.S2.Depot;
using static Conductor.Entitlement.LicenceFeatures;

namespace Conductor.App;

/// <summary>
/// What this machine is entitled to do right now.
///
/// <para>The licence unlocks MegaConsole AS A WHOLE. The switches were never about
/// products - an owner who never uses S3 still holds "PC-S3" from their deposit, and
/// the delivered key for a single-board order says "PC-S2" because that is what it
/// bought. Naming switches after products turned their own records against the
/// people they were written for. So there is exactly one door, and what matters is
/// loud: whether the application is OPEN.</para>
///
/// <para>What fails soft (fetching the firmware a connected board needs, opening
/// whatever is already installed) stays open when the door is shut. Ambient
/// monitoring and emergency recovery are not entitlements - they are consoles (see
/// ConsoleRoles): every licence, paid or not, may use every console, and the School
/// and unlicensed installs are separate mechanisms rather than terms against this
/// one. A board cannot be trusted with this state and never is - enforcement happens
/// where the commands actually run.</para>
/// </summary>
public sealed record LicenceState(EntitlementGate Gate, bool Registered, string Email)
{
    public static LicenceState Load()
    {
        var home = ConductorHome.Resolve();
        var keyStore = new KeyStore(home, new DpapiProtector());
        // Validity is judged against today's UTC calendar date, which can differ from the local
        // date near midnight.
        var key = keyStore.Load(DateOnly.FromDateTime(DateTime.UtcNow), out var fault);
        var registration = new Registration(home);
        // Registration is read independently of the key, so Registered can be true while no key
        // has loaded yet. Summary shows that case as "viewing only until your licence is issued".
        return new LicenceState(new EntitlementGate(key), registration.Registered, registration.Email);
    }

    public bool Licensed => Gate.Licensed;

    /// <summary>Change one - and, with all of them, whether the door is open at all.</summary>
    public GateDecision Change(string action) => Gate.DecideChange(action, Registered);

    public GateDecision Feature(string featureId) =>
        Gate.DecideFeature(featureId, NameOf(featureId), Registered);

    /// <summary>
    /// Whether changing a board may include turning THIS module on or off.
    ///
    /// <para>Per module, not one Switching list: the Nucleo and the dashboard used to
    /// be all-or-nothing, and the first list can only say either every switch on a
    /// mega or just Protege - never that a dashboard may change while the Nucleo
    /// stays read-only.</para>
    /// </summary>
    public HardwareStanding Hardware(HardwareKind kind, bool attached) =>
        HardwareLicence.Decide(kind, attached, Feature(HardwareLicence.FeatureOf(kind)).Allowed, Registered, Email);

    /// <summary>
    /// One reading for the screen (architecture 18.4).
    ///
    /// <para>The delivered key names the features the bundle's plan allows;
    /// "*" means everything, which the Deposit/S1 tier carries.</para>
    /// </summary>
    public string Summary
    {
        get
        {
            var key = Gate.Key;
            if (key is null)
                return Registered
                    ? $"Registered to {Email} - viewing only until your licence is issued. It downloads and unlocks by itself; nothing to do."
                    : "Not registered - viewing only. Register this PC to your email and your licence downloads and unlocks by itself once issued.";

            // The email shown here comes from the key's claims, not from the registration, so the
            // two can differ.
            return $"Licensed to {key.Claims.Email} - full access. Products: {DescribeProducts(key.Claims.Products)}.";
        }
    }

    public static string DescribeProducts(IReadOnlyList<string> products)
    {
        // A "*" anywhere wins over the other entries: ["*", "PC-S2"] gives "ALL", while ["PC-S2",
        // "PC-S3"] gives "PC-S2, PC-S3". An empty list gives an empty string.
        if (products.Contains("*"))
            return "ALL";

        return string.Join(", ", products);
    }
}
