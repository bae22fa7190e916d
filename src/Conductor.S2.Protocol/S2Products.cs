namespace Conductor.S2.Protocol;

public static class S2Products
{
    /// <summary>The product ids with a specific name; everything else is <see cref="Describe"/>'s.</summary>
    public const byte InputModule = 1, OutputModule = 2, KatoStall = 3, Servo8 = 5,
        RfidReader = 6, RfidDisplay = 7, RelayDriver = 8, PanelController = 10, DccDecoder = 11,
        RouteProcessor = 14, MiniPanel = 16, Solenoid4 = 17, NetworkMonitor = 18,
        Out64Rgb = 20, AutoSignal = 22, EtherBridge = 23;

    /// <summary>
    /// Indexed by product ID, so each name's position is its ID and inserting or removing one
    /// shifts every later name; IDs from 24 up get the numbered fallback.
    /// </summary>
    private static readonly string[] Names =
    [
        "Unknown", "Input Module", "Output Module", "Kato/Stall Driver", "Solenoid-8 Driver",
        "Servo-8 Driver", "RFID Reader", "RFID Display", "Relay Driver", "Relay Latching Driver",
        "Panel Controller", "DCC Decoder", "JMRI PC Interface", "Cobalt Driver", "Route Processor",
        "AutoSignal", "Mini Panel", "Solenoid-4 Driver", "Network Monitor", "RGB Panel",
        "Output-64 RGB", "MegaSim", "AutoSignal", "EtherBridge",
    ];

    /// <summary>
    /// What a board sells as, where that is not what its wire name says.
    /// </summary>
    public static IReadOnlyDictionary<byte, string> SoldUnder => SoldAs;

    /// <summary>
    /// A readable name for a product ID, whether or not it is in the known list.
    /// </summary>
    public static string Describe(byte productId) =>
        SoldAs.TryGetValue(productId, out string? sold) ? sold
        : productId < Names.Length ? Names[productId]
        : $"Unknown product {productId}";

    /// <summary>
    /// Describe checks this before Names, so 0x14 (Out64Rgb, 20) describes as "out64" rather than
    /// "Output-64 RGB".
    /// </summary>
    private static readonly Dictionary<byte, string> SoldAs = new() { [0x14] = "out64" };
}
