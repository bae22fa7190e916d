namespace Conductor.Entitlement;

/// <summary>One channel a key can entitle, described for the student who only ever sees its name.</summary>
/// <remarks>
/// <para>
/// What is here is fixed: three channels, chosen by whoever is licensing and not by the product count.
/// </para>
/// <para>
/// <c>What</c> is the text shown for the channel. It is the reason this type exists at all: without it the
/// key-issuing command would invent its own copy and the two would say different things about what a
/// channel is.
/// </para>
/// </remarks>
public sealed record LicenceChannel(string Id, string Name, string What);

/// <summary>The release channels a licence key can name.</summary>
public static class LicenceChannels
{
    /// <summary>The channel everyone on a Production build is already entitled to. Never appears in a key.</summary>
    public const string Production = "stable";

    /// <summary>
    /// These ids are what keys carry, compared case-insensitively. Changing a string makes keys
    /// already issued name a channel this build shows only by its raw id. Production's id is
    /// "stable", not its display name.
    /// </summary>
    public const string Beta = "beta";

    /// <summary>
    /// The products in InternalProducts exist only on this channel.
    /// </summary>
    public const string Internal = "internal";

    /// <summary>
    /// The channels, in the order they are set out on screen.
    /// </summary>
    public static IReadOnlyList<LicenceChannel> All { get; } =
    [
        new(Production, "Production",
            "The published firmware everyone gets. Available without a licence."),
        new(Beta, "Betas",
            "Pre-release firmware for the products covered, before it is published to everyone."),
        new(Internal, "Internal",
            "The boards we build for ourselves and do not sell - the EtherBridge and the network bridge."),
    ];

    /// <summary>The products that live only on <see cref="Internal"/>.</summary>
    /// <remarks>
    /// As with every list in this type, any code that has to decide this reads the data rather than
    /// holding its own copy.
    /// </remarks>
    public static IReadOnlyList<string> InternalProducts { get; } = ["etherbridge", "netmon"];

    /// <summary>
    /// Whether <paramref name="productFolder"/> is one the internal channel exists for.
    /// </summary>
    public static bool IsInternalProduct(string productFolder)
    {
        foreach (string product in InternalProducts)
        {
            // Case-insensitive, so a folder named "EtherBridge" matches "etherbridge". Any folder
            // not in the list, an empty one included, gives false.
            if (string.Equals(product, productFolder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The display name for a channel id taken from a key, or the id itself when it is one this
    /// build has never heard of - which is what a newer key sent to an older application looks like.
    /// </summary>
    public static string NameOf(string id)
    {
        // The first case-insensitive match wins, so "BETA" from a key shows as "Betas".
        foreach (LicenceChannel channel in All)
        {
            if (string.Equals(channel.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return channel.Name;
            }
        }

        // Returned as it stands, not null, so an unknown channel still has a readable label on
        // screen.
        return id;
    }
}
