using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Conductor.S2.Mqtt;

/// <summary>
/// An MPC/announce payload:
/// "hostname,localIP,productId,fwMajor,location" - five fields, the
/// device's own location last.
/// </summary>
public sealed record MqttAnnounce
{
	/// <summary>
	/// The device hostname, exactly as announced.
	/// </summary>
	public required string Hostname { get; init; }

	/// <summary>
	/// The device's LAN address, or null for "0.0.0.0" / unparseable.
	/// </summary>
	public string? Ip { get; init; }

	/// <summary>
	/// The product id, or null when blank or unparseable.
	/// </summary>
	public byte? ProductId { get; init; }

	/// <summary>
	/// The firmware major version, or null when blank or unparseable.
	/// </summary>
	public int? FirmwareMajor { get; init; }

	/// <summary>
	/// The device's own free-text location, or null when blank.
	/// </summary>
	public string? Location { get; init; }

	/// <summary>
	/// Read one announce payload off the wire; null when the line is
	/// not five-fielded with a sane hostname - a vocabulary the census
	/// cannot read never becomes a wrong box (uncertain stays quiet).
	/// </summary>
	/// <param name="payload">The announce payload text.</param>
	/// <returns>The parsed announce, or null when unreadable.</returns>
	public static MqttAnnounce? TryParse(string payload)
	{
		// The only rejections are a blank payload, fewer than five fields, or a bad hostname.
		if (string.IsNullOrWhiteSpace(payload))
		{
			return null;
		}

		// With a count of 5, any further commas stay in the fifth field, so a location like "Hall,
		// east" survives whole.
		string[] fields = payload.Split(',', 5);
		if (fields.Length < 5)
		{
			return null;
		}

		string hostname = fields[0].Trim();
		// The length is counted after Trim, so a hostname of only spaces is rejected as empty.
		if (hostname.Length > 63 || hostname.Length == 0)
		{
			// The documented hostname shape: at most 63 characters.
			return null;
		}

		string rawIp = fields[1].Trim();
		bool validIp = IPAddress.TryParse(rawIp, out IPAddress? address) &&
			address.AddressFamily == AddressFamily.InterNetwork &&
			rawIp != "0.0.0.0";

		// Bad numeric fields become null rather than rejections. For example, a product id of
		// "300" exceeds the byte range.
		return new MqttAnnounce()
		{
			Hostname = hostname,
			Ip = validIp ? rawIp : null,
			ProductId = byte.TryParse(
				fields[2].Trim(),
				NumberStyles.Integer,
				CultureInfo.InvariantCulture,
				out byte productId) ? productId : null,
			FirmwareMajor = int.TryParse(
				fields[3].Trim(),
				NumberStyles.Integer,
				CultureInfo.InvariantCulture,
				out int major) ? major : null,
			Location = fields[4].Trim() is { Length: > 0 } location ?
				location :
				null,
		};
	}
}
