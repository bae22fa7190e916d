namespace Conductor.Entitlement;

/// <summary>
/// One capability a key can unlock, described for the student who only ever sees its name.
/// </summary>
/// <remarks>
/// <para>
/// Two things must stay in agreement and are read from here rather than retyped:
/// the id a key carries and the word the trial and the <em>Unlock…</em> screen show.
/// The id is what decides what a build may do; the
/// word is what decides whether it is believed. 
/// </para>
/// <para>
/// <c>What</c> completes the sentence "This key also unlocks the …", full stop.
/// Rendered as a bullet under the key's own sentence.
/// </para>
/// </remarks>
public sealed record LicenceFeature(string Id, string Name, string What);

/// <summary>The capabilities a key can name.</summary>
public static class LicenceFeatures
{
    /// <summary>
    /// These ids are what keys carry. Renaming one leaves every key already issued naming a feature
    /// this build no longer recognises and can show only by its raw id.
    /// </summary>
    public const string LayoutEditor = "layout-editor";
    public const string CanAdaptor = "can-adaptor";
    public const string Programmer = "programmer";

    /// <summary>The display name for a feature id taken from a key (see the channel equivalent).</summary>
    public static string NameOf(string id)
    {
        foreach (LicenceFeature feature in All)
        {
            // Case-insensitive, so "Programmer" in a key shows as "USB programmer".
            if (string.Equals(feature.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return feature.Name;
            }
        }

        // An id this build does not know, such as a feature added later, is shown as the id itself
        // rather than hidden.
        return id;
    }

    /// <summary>
    /// The features, in the order they appear on the licensing dialog - the order a support
    /// conversation reads in.
    /// </summary>
    public static IReadOnlyList<LicenceFeature> All { get; } =
    [
        new(LayoutEditor, "Layout editor",
            "Draw the railway, bind what is drawn to real board channels, and run trains against it."),
        new(CanAdaptor, "CAN adaptor",
            "See the layout over the CAN wire and send it settings, firmware and your WiFi."),
        new(Programmer, "USB programmer",
            "Drive a board over its programming lead - Programmer update, the board console and Erase a board."),
    ];
}
