using Conductor.Entitlement;

namespace Conductor.S2.Depot;

/// <summary>The outcome of asking whether a capability is allowed right now.</summary>
public sealed record GateDecision(bool Allowed, string Reason)
{
    public static GateDecision Yes { get; } = new(true, "Allowed.");
}

/// <summary>
/// The licence's delivery control. It decides what this PC sees and downloads - and nothing
/// about recovery, which is never licence-gated.
///
/// Feature access and early access are separate:
///
/// - A feature reaches a PC only when its licence grants that feature. No key, or a key
///   that does not grant the feature, is a clean refusal with the reason to show.
/// - Early-access firmware needs the release tagged Beta in the manifest, a licence that
///   unlocks early access, and coverage of the product.
/// </summary>
public sealed class EntitlementGate
{
    private readonly VerifiedOwnerKey? _key;

    public EntitlementGate(VerifiedOwnerKey? key)
    {
        _key = key;
    }

    public VerifiedOwnerKey? Key => _key;

    public bool Licensed => _key is not null;

    /// <summary>
    /// Whether pre-release builds are offered at all - early access unlocked and covering
    /// the product. The manifest's own <c>beta</c> flag still decides per release;
    /// this only decides whether a manifest's early-access half is fetched.
    /// </summary>
    public bool BetaVisible(string productFolder)
    {
        // All three must hold. No key means no pre-release builds for any product.
        return _key is { } key
            && key.Claims.Unlocks("beta")
            && key.Claims.Covers(productFolder);
    }

    /// <summary>
    /// Internal-only products stay out of the catalogue (and so the depot) until this PC
    /// holds a licence that unlocks the internal channel.
    /// </summary>
    public bool ProductVisible(string productFolder)
    {
        // && binds tighter than ||. Non-internal products are always visible; internal ones need a
        // key that unlocks "internal".
        return !LicenceChannels.IsInternalProduct(productFolder) || _key is not null && _key.Claims.Unlocks("internal");
    }

    /// <summary>
    /// Whether this PC is licensed for one named feature. Centralised here so each caller
    /// shows the same wording for the same capability.
    /// </summary>
    public GateDecision DecideFeature(
        string featureId,
        string featureName,
        bool registered)
    {
        if (_key is null)
        {
            // Registration changes only the wording. Without a key the answer is always a refusal.
            return registered
                ? new GateDecision(false,
                    $"{featureName} needs your licence. This PC is registered, so it unlocks by itself the moment we issue it.")
                : new GateDecision(false,
                    $"{featureName} needs your licence. Register this PC to your email from the Home screen and it unlocks by itself once issued.");
        }

        return _key.Claims.Grants(featureId)
            ? GateDecision.Yes
            : new GateDecision(
                false,
                $"{featureName} is not included in your licence. Ask us to add it and it arrives on its own - there is nothing to install.");
    }

    /// <summary>Whether this PC may change or upload anything. Recovery never reaches here.</summary>
    public GateDecision DecideChange(string action, bool registered)
    {
        // Any key allows changes. Its claims are not consulted here, unlike features and early
        // access.
        return _key is not null
            ? GateDecision.Yes
            : registered
                ? new GateDecision(
                      false,
                      $"Viewing only for now - {action} needs your licence. This PC is registered, so the licence downloads and unlocks by itself the moment we issue it; recovery stays fully available meanwhile.")
                : new GateDecision(
                    false,
                    $"Viewing only - {action} needs your licence. Register this PC to your email from the Home screen; your licence then downloads and unlocks by itself, and recovery stays fully available meanwhile.");
    }

    /// <summary>Decides whether one fetched release's firmware may be served to this PC.</summary>
    public GateDecision Decide(string productFolder, ManifestRelease release)
    {
        // Safety releases bypass the licence check so every device stays reachable.
        if (release.Safety)
        {
            return GateDecision.Yes;
        }

        // Normal releases need no key at all.
        if (!release.Beta)
        {
            return GateDecision.Yes;
        }

        // The checks run in this order, so the refusal names the first missing requirement.
        if (_key is null)
        {
            return new GateDecision(
                false,
                "Early-access releases need your RenlaVex licence. It arrives by itself once issued for your registered email - or stay on the normal releases; every recovery and safety update is always available.");
        }

        if (!_key.Claims.Unlocks("beta"))
        {
            return new GateDecision(
                false,
                "Your licence does not include early-access versions.");
        }

        if (!_key.Claims.Covers(productFolder))
        {
            return new GateDecision(
                false,
                $"Your licence does not cover early access for this product ({productFolder}). Access is granted per product, from the order it was issued against.");
        }

        return GateDecision.Yes;
    }

    public GateDecision DecideRecovery()
    {
        // Always allowed, with or without a key, so recovery can never be licence-gated.
        return GateDecision.Yes;
    }
}
