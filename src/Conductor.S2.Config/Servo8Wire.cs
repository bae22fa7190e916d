using System.Globalization;

namespace Conductor.S2.Config;

/// <summary>
/// The <b>Servo8 X</b> decoder board's <b>native command set</b>
/// — BE476543 <c>board/Servo8.h</c> <c>setItemValues()</c>, and nothing else.
/// </summary>
/// <remarks>
/// <para>The board is the authority. These return a <b>string</b> and never say it
/// succeeded: the caller reads the board's reply and says only what the board's live
/// state then shows.</para>
/// </remarks>
public static class Servo8Wire
{
    /// <summary>
    /// Both are nonzero, so passing either to MoveTo moves the servo; 0 would stop that channel
    /// instead.
    /// </summary>
    public const int MoveLow = 1;
    public const int MoveHigh = 2;

    // Exact, case-sensitive, and deliberately GLOBAL — no channel numbers.
    public const string AllLow = "ALOW";
    public const string AllHigh = "AHIGH";

    /// <summary>A write that is held until this is sent. <c>ALOW</c>/<c>AHIGH</c> already save on their own.</summary>
    public const string Save = "saveChgs";

    /// <summary>
    /// The value goes out as given, e.g. VPort(2, 5) gives "VP2:5". Invariant culture keeps a
    /// negative as "-" whatever the machine culture, and only Low and High clamp.
    /// </summary>
    public static string VPort(int channel, int value) => Numeric("VP", channel, value);

    /// <summary>The 'on' position, in <b>µs</b>, where <c>attach()</c> puts it.</summary>
    public static string Low(int channel, int us) => Numeric("LO", channel, ServoTravel.ClampUs(us));

    /// <summary>The 'off' position, in <b>µs</b>.</summary>
    public static string High(int channel, int us) => Numeric("HO", channel, ServoTravel.ClampUs(us));

    /// <summary>
    /// Like VPort, these write the caller's number unchanged, so range checks are the caller's.
    /// </summary>
    public static string Speed(int channel, int stored) => Numeric("SP", channel, stored);

    public static string MovementType(int channel, int type) => Numeric("TY", channel, type);

    public static string TriggerVPort(int channel, int value) => Numeric("TR", channel, value);

    public static string FeedbackVPort(int channel, int value) => Numeric("FP", channel, value);

    /// <summary>
    /// Booleans go out as lowercase words, e.g. Reversed(4, true) gives "RV4:true".
    /// </summary>
    public static string Reversed(int channel, bool reversed) => Boolean("RV", channel, reversed);

    public static string Centre(int channel, bool held) => Boolean("CTRE", channel, held);

    /// <summary>
    /// <c>MV&lt;ch&gt;:&lt;n&gt;</c> — <c>!= 0</c> moves the servo, <b>which then moves on
    /// its own</b>; <c>0</c> stops <b>just this channel</b>.
    /// </summary>
    public static string MoveTo(int channel, int endpoint) => Numeric("MV", channel, endpoint);

    /// <summary>
    /// <c>TG&lt;ch&gt;</c> — arguments are ignored; any value toggles. <b>There is no
    /// <c>TG0</c></b>: there is no way to request 'off' over the wire, only to toggle.<br/>
    /// Not offered by the firmware's <i>own</i> page despite living in its <c>.h</c>.
    /// </summary>
    public static string Toggle(int channel) => string.Create(CultureInfo.InvariantCulture, $"TG{channel}");

    /// <summary><c>LOCDESC:&lt;text&gt;</c> — names this receiver node's own
    /// button&lt;n&gt; tiles. NO <c>:</c> is allowed in the text itself.</summary>
    public static string Location(string text) =>
        string.Create(CultureInfo.InvariantCulture, $"LOCDESC:{text}");

    // ----- the one shape every setter shares --------------------------------------------

    private static string Numeric(string prefix, int channel, int value) =>
        string.Create(CultureInfo.InvariantCulture, $"{prefix}{channel}:{value}");

    /// <summary>
    /// Literal text, because bool.ToString() yields "True" and "False", not the lowercase form.
    /// </summary>
    private static string Boolean(string prefix, int channel, bool value) =>
        string.Create(CultureInfo.InvariantCulture, $"{prefix}{channel}:{(value ? "true" : "false")}");
}
