/*
 * FacePlans.For maps a product id to a FacePlan record built fresh by a private factory, or
 * returns null for an id it does not know. Each plan lists the grid tables with their columns, the
 * row count, the page width, the backup keys of the board's own fields, and an Absent note.
 * BoardFieldsOf then matches a plan's keys against a SchemaGroup and returns the group's fields in
 * the plan's order. Most plans share the Network key list by spreading it. A single Panel factory
 * builds four products from its inputs and outputs flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Conductor.S2.Config;

/// <summary>
/// The editable grids a board's own page has beside its network panel, one plan
/// per product: the per-channel tables, the row count, and the shared settings
/// (location, MQTT, CAN, WiFi roaming, boot delay) the product carries.
/// </summary>
public sealed record FacePlan
{
    /// <summary>
    /// Each factory sets this to the same id that selects it in For. Panel derives it from the
    /// product name instead.
    /// </summary>
    public required int ProductId { get; init; }
    public required string Product { get; init; }

    /// <summary>The board's own section heading, as its network panel names it.</summary>
    public required string Section { get; init; }

    /// <summary>
    /// Empty by default. Dcc and EtherBridge set no tables and Rows = 0, so their plans carry only
    /// board fields.
    /// </summary>
    public IReadOnlyList<FaceTable> Tables { get; init; } = [];
    /// <summary>
    /// The number of rows every table in the plan gets. It is 0 for the plans that have no tables.
    /// </summary>
    public int Rows { get; init; }
    /// <summary>
    /// Only Panel sets this, from its split argument. IN-32 and OUT-32 pass 16 and every other plan
    /// leaves it at 0.
    /// </summary>
    public int SplitAt { get; init; }

    /// <summary>The optional column band's title, null for none.</summary>
    public string? OptionalBand { get; init; }

    /// <summary>The board's own extra fields, as backup keys.</summary>
    public IReadOnlyList<string> BoardFields { get; init; } = [];

    /// <summary>
    /// Plans that need more room override this. Relay Driver, Panel Controller and Mini Panel use
    /// 900, and IN-32 uses 980.
    /// </summary>
    public double Width { get; init; } = Geometry.Portrait;

    /// <summary>What the page shows that this console does not restore, and why.</summary>
    public string? Absent { get; init; }

    /// <summary>
    /// Flattens the columns in table order, so a panel's input columns come before its output
    /// columns. It is evaluated lazily and re-enumerated on each use.
    /// </summary>
    public IEnumerable<FaceColumn> AllColumns => Tables.SelectMany(t => t.Columns);
}

/// <summary>
/// The plan for each product, and the backup's board fields filtered to the ones a plan names.
/// </summary>
public static class FacePlans
{
    /// <summary>The grids' shared column widths.</summary>
    private const double VPortWidth = 76, NarrowWidth = 62;

    /// <summary>
    /// Eleven ids are recognised, and each call builds a new plan object, so callers never share an
    /// instance. Any other id, including 0 or a negative one, yields null.
    /// </summary>
    public static FacePlan? For(int productId) => productId switch
    {
        17 => Solenoid(),
        3 => Stall(),
        8 => Relay8(),
        10 => Panel("Panel Controller", 16, inputs: true, outputs: true, width: 900),
        16 => Panel("Mini Panel", 8, inputs: true, outputs: true, width: 900),
        1 => Panel("IN-32", 32, inputs: true, outputs: false, width: 980, split: 16),
        2 => Panel("OUT-32", 32, inputs: false, outputs: true, width: Geometry.Portrait, split: 16),
        11 => Dcc(),
        23 => EtherBridge(),
        6 => RfidReader(),
        7 => RfidDisplay(),
        _ => null
    };

    /// <summary>
    /// Returns only the plan's keys that the group actually defines, in the order the plan lists
    /// them. Keys the group lacks are dropped without error.
    /// </summary>
    public static IReadOnlyList<SchemaField> BoardFieldsOf(FacePlan plan, SchemaGroup group)
    {
        // The comparison is ordinal, so "location" and "settings.location" are different keys, as
        // is any difference in case. ToDictionary throws if the group holds two fields with the
        // same key.
        var known = group.Fields.ToDictionary(f => f.Key, StringComparer.Ordinal);
        // Example: RfidReader names "settings.location". Against a group that defines only
        // "location", that key is skipped and the result keeps the other five matches.
        var result = plan.BoardFields.Where(known.ContainsKey).Select(k => known[k]).ToList();

        return result;
    }

    /// <summary>
    /// The board field list is written out rather than spread from Network because it is Network
    /// with "settings.effMode" inserted after "settings.autoCanId". The Test column sends
    /// "FIRE{ch0}", the same placeholder form Stall uses, while the relay and panel plans use
    /// "FIRE{ch2}".
    /// </summary>
    private static FacePlan Solenoid() => new()
    {
        ProductId = 17,
        Product = "Solenoid-4 Driver",
        Section = "Solenoid Configuration",
        Rows = 4,
        Width = Geometry.Portrait,
        Tables =
        [
            new()
            {
                // The empty RowHeading gives this table no row-label text, unlike every other
                // table here.
                Title = "Solenoids",
                RowHeading = "",
                Columns =
                [
                    new() { Key = "vport", Heading = "Control vPort", Width = 110, Fills = true,
                        Tip = "Control V-Port that triggers this solenoid. Append + to auto-fill the rows below ascending, - for descending, . to replicate." },
                    new() { Key = "fbVport", Heading = "Feedback vPort", Width = 118, Fills = true,
                        Tip = "Feedback V-Port that reflects this solenoid's position." },
                    new() { Key = "reversed", Heading = "Reverse", Cell = FaceCell.Check, Width = VPortWidth,
                        Tip = "Swap which way this solenoid throws." },
                    new() { Key = "fire", Heading = "Test", Cell = FaceCell.Action, Width = 96, Send = "FIRE{ch0}",
                        Tip = "Throw this solenoid now, so you can see which one it is. Changes nothing that is saved. The board spaces successive firings so two coils never pull at once, and refuses the test while it is taking a firmware update." }
                ]
            }
        ],
        BoardFields =
        [
            "location", "settings.protocol", "settings.mqttServer", "settings.mqttPort", "settings.mqttQoS",
            "settings.canId", "settings.autoCanId", "settings.effMode", "settings.wifiBootDelayEnabled",
            "settings.wifiBootDelaySec", "settings.wifiRoaming"
        ],
        Absent = "Motor type is in this board's backup but not on this page: the Solenoid-4's own web page has no control for it, and the console does not offer settings the product does not. The board's own page also shows each coil's last commanded direction beside the Test button - that is live state rather than configuration, and it stays on the board's page."
    };

    /// <summary>
    /// The board fields are the Network keys with "settings.motorType" inserted after "location",
    /// which is why they are spelled out. NamedSettings.MotorType supplies that key's value names.
    /// </summary>
    private static FacePlan Stall() => new()
    {
        ProductId = 3,
        Product = "Kato/Stall Driver",
        Section = "Channel Configuration",
        Rows = 8,
        Width = Geometry.Portrait,
        Tables =
        [
            new()
            {
                Title = "Channels",
                RowHeading = "Ch",
                Columns =
                [
                    new() { Key = "vport", Heading = "V-Port", Width = 100, Fills = true,
                        Tip = "Virtual port number this channel responds to." },
                    new() { Key = "feedbackVport", Heading = "Feedback", Width = 104, Fills = true,
                        Tip = "Feedback virtual port number." },
                    new() { Key = "reversed", Heading = "Rev", Cell = FaceCell.Check, Width = NarrowWidth,
                        Tip = "Reverse direction of travel." },
                    new() { Key = "fire", Heading = "Test", Cell = FaceCell.Action, Width = 92, Send = "FIRE{ch0}",
                        Tip = "Move this point now, so you can see which one it is. Changes nothing that is saved. The board refuses the test while it is taking a firmware update." }
                ]
            }
        ],
        BoardFields =
        [
            "location", "settings.motorType", "settings.protocol", "settings.mqttServer", "settings.mqttPort",
            "settings.mqttQoS", "settings.canId", "settings.autoCanId", "settings.wifiBootDelayEnabled",
            "settings.wifiBootDelaySec", "settings.wifiRoaming"
        ],
        Absent = "This product numbers its channels from 0 in its own export, alone in the estate. The numbers in the Ch column are the board's own."
    };

    /// <summary>
    /// Pulse and Feedback columns carry an Over heading above their own heading, so two columns can
    /// both be headed "V-Port" yet stay distinguishable.
    /// </summary>
    private static FacePlan Relay8() => new()
    {
        ProductId = 8,
        Product = "Relay Driver",
        Section = "Product Configuration",
        Rows = 8,
        Width = 900,
        Tables =
        [
            new()
            {
                // The Tint here matches the one the panel family's output table uses.
                Title = "Relay Outputs",
                RowHeading = "Relay",
                Tint = "#151E18",
                Columns =
                [
                    new() { Key = "outVport", Heading = "V-Port", Width = 92, Fills = true,
                        Tip = "The virtual port address for this relay on the network." },
                    new() { Key = "outRev", Heading = "Invert", Cell = FaceCell.Check, Width = 68,
                        Tip = "Swap the on/off direction of this relay." },
                    new() { Key = "outPulseMs", Heading = "(ms)", Over = "Pulse", Width = 84,
                        Tip = "Pulse mode duration in milliseconds. 0 = latched on/off mode." },
                    new() { Key = "outFbVport", Heading = "V-Port", Over = "Feedback", Width = 92, Fills = true,
                        Tip = "Optional feedback vPort that mirrors the relay state to JMRI/peers (0 = none)." },
                    new() { Key = "fire", Heading = "Test", Cell = FaceCell.Action, Width = 92, Send = "FIRE{ch2}",
                        Tip = "Operate this relay now, so you can hear which one it is. Changes nothing that is saved. A latching channel toggles; a pulse channel fires one pulse." }
                ]
            }
        ],
        BoardFields = ["location", .. Network],
        Absent = "Each relay's cell colour is in this board's backup but not on this page: the Relay Driver's own web page has no colour controls - those belong to the panel family's inputs."
    };

    /// <summary>
    /// Shared by four products. The product string must match one of the names in the ProductId
    /// switch exactly, or it falls through to 2. For example, Panel("IN-32", 32, inputs: true,
    /// outputs: false, 980, split: 16) gives id 1, one input table, 32 rows and SplitAt 16.
    /// </summary>
    private static FacePlan Panel(string product, int rows, bool inputs, bool outputs, double width,
        int split = 0)
    {
        // Tables are added inputs first, then outputs, which fixes the order AllColumns reports.
        var tables = new List<FaceTable>();
        // IN-32, Panel Controller and Mini Panel take this branch.
        if (inputs)
        {
            // The colour columns and B/G are marked Optional, and the Swatch column has an empty
            // key because it has no backup value of its own. The inType column names inLatch in
            // Leads and draws its choices from PanelInputTypes.Choices.
            tables.Add(new()
            {
                Title = "Input Ports",
                RowHeading = "Port",
                Tint = "#171A26",
                Columns =
                [
                    new() { Key = "inVport", Heading = "V-Port", Width = VPortWidth, Fills = true,
                        Tip = "The virtual port address used to identify this input on the network." },
                    new() { Key = "inLatch", Heading = "(ms)", Over = "Latch", Width = 70,
                        Tip = "How long an input must be held before it registers, in milliseconds." },
                    new() { Key = "inType", Heading = "Input Type", Cell = FaceCell.Choice, Width = 178,
                        Choices = PanelInputTypes.Choices, Leads = "inLatch",
                        Tip = "What type of switch or sensor is connected to this input. Changing it sets that type's usual latch time, as the board's own page does." },
                    new() { Key = "inRev", Heading = "Invert", Cell = FaceCell.Check, Width = NarrowWidth,
                        Tip = "Swap the on/off direction of this input." },
                    new() { Key = "RED", Heading = "Red", Cell = FaceCell.Colour, Width = 54, Optional = true,
                        Tip = "Red brightness (0-255)." },
                    new() { Key = "GRN", Heading = "Green", Cell = FaceCell.Colour, Width = 54, Optional = true,
                        Tip = "Green brightness (0-255)." },
                    new() { Key = "BLU", Heading = "Blue", Cell = FaceCell.Colour, Width = 54, Optional = true,
                        Tip = "Blue brightness (0-255)." },
                    new() { Key = "", Heading = "Colour", Cell = FaceCell.Swatch, Width = 48, Optional = true,
                        Tip = "Preview of the LED colour these three values make." },
                    new() { Key = "backGround", Heading = "B/G", Cell = FaceCell.Check, Width = 48, Optional = true,
                        Tip = "Background LED mode. When on, the LED stays lit at low brightness when the input is off, making it easier to find in the dark." }
                ]
            });
        }
        // OUT-32, Panel Controller and Mini Panel take this branch. Its table has no optional
        // columns.
        if (outputs)
        {
            // Built as a List rather than a collection expression and then assigned to Columns
            // unchanged.
            var outputColumns = new List<FaceColumn>
            {
                new() { Key = "outVport", Heading = "V-Port", Width = VPortWidth, Fills = true,
                    Tip = "The virtual port address for this output on the network." },
                new() { Key = "outRev", Heading = "Invert", Cell = FaceCell.Check, Width = NarrowWidth,
                    Tip = "Swap the on/off direction of this output." },
                new() { Key = "fire", Heading = "Test", Cell = FaceCell.Action, Width = 88,
                    Send = "FIRE{ch2}",
                    Tip = "Drive this channel's output now, so you can see which one it is. Changes nothing that is saved, and does not touch the channel's input side." }
            };

            // An output table gets the same "Port" row heading as an input table.
            tables.Add(new()
            {
                Title = "Output Ports",
                RowHeading = "Port",
                Tint = "#151E18",
                Columns = outputColumns
            });
        }
        // OptionalBand is set only when an input table exists, because only that table has
        // Optional columns. Absent is set only for the output-only case, which among the callers
        // is OUT-32.
        return new()
        {
            ProductId = product switch { "Panel Controller" => 10, "Mini Panel" => 16, "IN-32" => 1, _ => 2 },
            Product = product,
            Section = "Port Configuration",
            Rows = rows,
            SplitAt = split,
            Width = width,
            OptionalBand = inputs ? "Colours" : null,
            Tables = tables,
            BoardFields = ["location", .. Network],
            Absent = outputs && !inputs ? "Each output's cell colour is in this board's backup but not on this page: on the panel family's own page the colour columns belong to inputs, and an OUT-32 has none." : null
        };
    }

    /// <summary>
    /// No Tables are set and Rows is 0, so AllColumns is empty and only board fields remain.
    /// </summary>
    private static FacePlan Dcc() => new()
    {
        ProductId = 11,
        Product = "DCC Decoder",
        Section = "Network",
        Rows = 0,
        Width = Geometry.Portrait,
        BoardFields = ["location", .. Network],
        Absent = "This product has no per-channel settings: it forwards every DCC accessory address straight through to the vPort of the same number, so there is no table to show and nothing per-address to restore. Its live accessory and locomotive activity is on the board's own page."
    };

    /// <summary>
    /// Uses its own short board field list, not Network: "settings.location" instead of "location",
    /// with no MQTT QoS, boot delay or roaming keys.
    /// </summary>
    private static FacePlan RfidReader() => new()
    {
        ProductId = 6,
        Product = "RFID Reader",
        Section = "RFID Readers",
        Rows = 2,
        Width = Geometry.Portrait,
        Tables =
        [
            new()
            {
                // Both columns share the "V-Port" heading, and the second is told apart by its
                // Presence over-heading.
                Title = "Readers",
                RowHeading = "Reader",
                Tint = "#1A1726",
                Columns =
                [
                    new() { Key = "vport", Heading = "V-Port", Width = 96, Fills = true,
                        Tip = "The virtual port this reader publishes a tag read on." },
                    new() { Key = "pport", Heading = "V-Port", Over = "Presence", Width = 104, Fills = true,
                        Tip = "The virtual port that follows whether a tag is present at this reader." }
                ]
            }
        ],
        BoardFields =
        [
            "settings.location", "settings.protocol", "settings.mqttServer", "settings.mqttPort",
            "settings.canId", "settings.autoCanId"
        ],
        Absent = "Antenna gain, MQTT delivery, WiFi roaming, boot delay and the hotspot switch are all on the board's own page and none of them is here, for one reason: the import this product actually runs does not read them. It restores this board's name, its protocol, its broker, its CAN id and each reader's two vPorts, and nothing else - so a control for any of the rest would report itself saved and change nothing, which is worse than its absence. Writing a tag is on that page too: it is an act on a piece of plastic held against the aerial rather than a setting to keep."
    };

    /// <summary>
    /// Unlike the other plans, its column keys are full backup paths containing an "{i}"
    /// placeholder rather than bare per-channel names.
    /// </summary>
    private static FacePlan RfidDisplay() => new()
    {
        ProductId = 7,
        Product = "RFID Display",
        Section = "Display Configuration",
        Rows = 4,
        Width = Geometry.Portrait,
        Tables =
        [
            new()
            {
                // The second and third columns both sit under a "Clear" over-heading.
                Title = "Displays",
                RowHeading = "Display",
                Tint = "#1A1726",
                Columns =
                [
                    new() { Key = "settings.vprt[{i}]", Heading = "V-Port", Width = 96, Fills = true,
                        Tip = "Virtual port number this display responds to." },
                    new() { Key = "settings.vpclr[{i}]", Heading = "V-Port", Over = "Clear", Width = 96, Fills = true,
                        Tip = "Virtual port number that, when received, clears this display." },
                    new() { Key = "settings.ctmr[{i}]", Heading = "after (s)", Over = "Clear", Width = 96,
                        Tip = "Auto-clear timeout in seconds. 0 turns it off; the board's own page caps it at 3600." }
                ]
            }
        ],
        BoardFields = ["settings.location", .. Network],
        Absent = "What each display is currently showing, the trigger byte its clear vPort last carried, and the countdown to its next auto-clear are all on the board's own page. Those are live state rather than configuration, and they stay where they can be watched."
    };

    /// <summary>
    /// The board field list leaves out protocol and every MQTT key, keeping location, the CAN id
    /// pair, boot delay and roaming.
    /// </summary>
    private static FacePlan EtherBridge() => new()
    {
        ProductId = 23,
        Product = "EtherBridge",
        Section = "CAN Network",
        Rows = 0,
        Width = Geometry.Portrait,
        BoardFields = ["location", "settings.canId", "settings.autoCanId", "settings.wifiBootDelayEnabled", "settings.wifiBootDelaySec", "settings.wifiRoaming"],
        Absent = "This board's vPort address map - which vPort each DCC address drives - is a separate file on the board (vportmap.csv) with its own calls, so it is not on this page. A backup of this board carries the map alongside these settings rather than inside them."
    };

    /// <summary>
    /// The key list spread into Relay Driver, every panel plan, DCC Decoder and RFID Display. It is
    /// a static readonly array initialised with the class, so it is already filled when any factory
    /// reads it.
    /// </summary>
    private static readonly string[] Network =
    [
        "settings.protocol", "settings.mqttServer", "settings.mqttPort", "settings.mqttQoS",
        "settings.canId", "settings.autoCanId", "settings.wifiBootDelayEnabled", "settings.wifiBootDelaySec",
        "settings.wifiRoaming"
    ];
}
