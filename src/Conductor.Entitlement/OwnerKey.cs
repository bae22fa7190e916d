using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>
/// What a Conductor owner key is entitled to. The signature is taken over the serialised JSON bytes.
/// </summary>
public sealed record OwnerKeyClaims
{
    /// <summary>The claim-set format.</summary>
    [JsonPropertyName("schema")] public int Schema { get; init; } = 1;

    /// <summary>Which signing key was used.</summary>
    [JsonPropertyName("keyId")] public required string KeyId { get; init; }

    /// <summary>Who the key was issued to.</summary>
    [JsonPropertyName("customer")] public required string Customer { get; init; }

    /// <summary>The customer's contact address.</summary>
    [JsonPropertyName("email")] public required string Email { get; init; }

    /// <summary>Which controller products the key unlocks, by product folder, or a single element "*"
    /// for every product.</summary>
    [JsonPropertyName("products")] public required IReadOnlyList<string> Products { get; init; }

    /// <summary>Which controller channels within those products the key turns on, or "*" for every
    /// channel.</summary>
    [JsonPropertyName("channels")] public required IReadOnlyList<string> Channels { get; init; }

    /// <summary>Which controller features the key grants. Absent means every feature is granted.</summary>
    [JsonPropertyName("features")] public IReadOnlyList<string>? Features { get; init; }

    /// <summary>When it was issued.</summary>
    [JsonPropertyName("issued")] public required string Issued { get; init; }

    /// <summary>When it lapses (yyyy-MM-dd). Absent = perpetual.</summary>
    [JsonPropertyName("expires")] public string? Expires { get; init; }

    /// <summary>The install-id it is bound to, if any. Absent = no node lock.</summary>
    [JsonPropertyName("device")] public string? Device { get; init; }

    /// <summary>True if the licence entitles the named product folder. "*" is an explicit everything.</summary>
    public bool Covers(string productFolder) =>
        Products.Any(p => p == "*" || string.Equals(p, productFolder, StringComparison.OrdinalIgnoreCase));

    /// <summary>True if the licence entitles the named controller channel. "*" is an explicit everything.</summary>
    public bool Unlocks(string channel) =>
        Channels.Any(c => c == "*" || string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));

    /// <summary>True if the licence grants the named controller feature. An absent feature claim grants
    /// every feature; "*" is an explicit everything.</summary>
    public bool Grants(string feature) => Features is null || Features.Any(
        f => f == "*" || string.Equals(f, feature, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The key stays valid through its expiry day and lapses the day after, because the test is
    /// today &gt; end. An Expires value that is not exactly yyyy-MM-dd does not parse, and the key
    /// then counts as never lapsing.
    /// </summary>
    public bool Expired(DateOnly today) =>
        Expires is not null
        && DateOnly.TryParseExact(Expires, "yyyy-MM-dd", out var end)
        && today > end;

    /// <summary>True if this key may be applied on <paramref name="installId"/>'s install: either the key
    /// is not bound to a device, or it is bound to this one.</summary>
    public bool IsFor(string installId) =>
        string.IsNullOrWhiteSpace(Device)
        || (!string.IsNullOrEmpty(installId) && string.Equals(Device.Trim(), installId.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>A key that passed signature verification, together with the armoured text it came from.</summary>
public sealed record VerifiedOwnerKey(OwnerKeyClaims Claims, string Armoured);

/// <summary>Why an owner key did not verify.</summary>
public enum OwnerKeyFault
{
    /// <summary>
    /// The key verified and may be used. It is the first member, so it is zero and a default
    /// OwnerKeyFault reads as None.
    /// </summary>
    None,

    /// <summary>The text does not look like an owner key at all.</summary>
    NotAKey,

    /// <summary>It has the armour but the payload would not read - a truncated or garbled copy.</summary>
    Damaged,

    /// <summary>Well-formed, but the signature does not verify against any trusted key.</summary>
    BadSignature,

    /// <summary>Verifies, but the claim set could not be understood.</summary>
    BadPayload,

    /// <summary>Verifies, but lapsed.</summary>
    Expired,

    /// <summary>Verifies, but is bound to a different install.</summary>
    WrongPc,
}
