using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Conductor.Entitlement;

namespace Conductor.S2.Depot;

/// <summary>
/// The app's client of the licensing backend - registration, claiming a key, refreshing it
/// and reporting telemetry.</summary>
public sealed class LicensingClient
{
	/// <summary>Sends one request.</summary>
	private readonly ILicensingTransport _transport;

	/// <summary>Where the key is persisted.</summary>
	private readonly KeyStore _store;

	private readonly TelemetrySpool _spool;
	private readonly DeviceIdentity _identity;
	private readonly Registration _registration;
	private readonly string _appVersion;

	/// <summary>Wires the client to its dependencies.</summary>
	public LicensingClient(
		ILicensingTransport transport,
		KeyStore store,
		TelemetrySpool spool,
		DeviceIdentity identity,
		Registration registration,
		string appVersion)
	{
		_transport = transport;
		_store = store;
		_spool = spool;
		_identity = identity;
		_registration = registration;
		_appVersion = appVersion;
	}

	/// <summary>Builds a client over the standard home-directory and DPAPI protector.</summary>
	public static LicensingClient ForHome(ILicensingTransport transport, string homeDirectory, string appVersion) =>
		new(transport, new KeyStore(homeDirectory, new DpapiProtector()), new TelemetrySpool(homeDirectory, 524288), new DeviceIdentity(homeDirectory), new Registration(homeDirectory), appVersion);

	/// <summary>
	/// Asks the service to send a registration code to <paramref name="email"/>. Reports
	/// honestly - <see cref="RegisterResult.Sent"/> on success, <see cref="RegisterResult.Unreachable"/>
	/// when that is what happened.
	/// </summary>
	public async Task<RegisterResult> RegisterAsync(string email, CancellationToken ct)
	{
		// The device record's fields plus the email, serialised as JSON by BuildBody.
		string body = BuildBody(_identity.Resolve(_appVersion), ("email", email));
		LicensingResponse response = await _transport.PostJsonAsync("register", body, ct)
			.ConfigureAwait(false);

		if (response.Unreachable)
			return new RegisterResult(false, Unreachable: true,
				"Could not reach the registration service. Check your internet connection and try again - nothing else is needed.");

		// The code length and the 15-minute validity are fixed local wording and are not read from
		// the service's reply.
		if (response.Ok)
			return new RegisterResult(true, false,
				$"We have emailed a 6-digit code to {email}. Enter it to finish - it is valid for {15} minutes.");

		// Any other reply uses the service's own message when the body carries a non-empty one.
		return new RegisterResult(false, false,
			MessageOr(response, "Registration was not accepted. Check the email address and try again."));
	}

	/// <summary>
	/// Exchanges <paramref name="email"/> + <paramref name="code"/> for a registered install.
	/// A key, when one exists, arrives in the SAME response - there is no second round trip to
	/// wait for, which matters on a flaky connection.
	/// </summary>
	public async Task<KeyRefresh> VerifyAsync(string email, string code, CancellationToken ct)
	{
		// Only the code is trimmed; the email is sent exactly as given.
		string body = BuildBody(_identity.Resolve(_appVersion), ("email", email), ("code", code.Trim()));
		LicensingResponse response = await _transport.PostJsonAsync("verify", body, ct)
			.ConfigureAwait(false);

		// On failure the key already held is returned, so the caller keeps whatever access it had.
		if (response.Unreachable)
			return new KeyRefresh(KeyRefreshOutcome.Offline,
				"Could not reach the service to confirm the code. Try again in a moment.",
				CurrentKey());

		if (!response.Ok)
			return new KeyRefresh(KeyRefreshOutcome.Rejected,
				MessageOr(response, "That code was not accepted. Check it and try again, or ask for a new one."),
				CurrentKey());

		// Recorded on any 2xx, before the key is imported. A key rejected by ApplyKeyBody does not
		// undo the registration.
		_registration.Record(email);
		return ApplyKeyBody(response.Body, new KeyRefresh(KeyRefreshOutcome.NoKeyYet,
			"This PC is now registered. Beta access will appear automatically once it is enabled for your account - you do not need to do anything.",
			CurrentKey()));
	}

	/// <summary>
	/// Asks the service for this install's current key.
	/// </summary>
	public async Task<KeyRefresh> RefreshKeyAsync(CancellationToken ct)
	{
		string body = BuildBody(_identity.Resolve(_appVersion));
		LicensingResponse response = await _transport.PostJsonAsync("key", body, ct)
			.ConfigureAwait(false);

		if (response.Unreachable)
			return new KeyRefresh(KeyRefreshOutcome.Offline, "Offline - your current access is unchanged.", CurrentKey());

		// These statuses are checked before the 204 and pending tests, so any of them reads as not
		// registered whatever the body says.
		if (response.Status is 401 or 403 or 404)
			return new KeyRefresh(KeyRefreshOutcome.NotRegistered, "This PC is not registered yet.", CurrentKey());

		// 204 is how the service says "registered, but nothing to issue yet".
		if (response.Status == 204 || (response.Ok && IsPending(response.Body)))
			return new KeyRefresh(KeyRefreshOutcome.NoKeyYet, "Registered - no beta key issued for this PC yet.", CurrentKey());

		// Only 2xx bodies are checked. Pending is tested first, so a body that flags both pending
		// and revoked reads as NoKeyYet.
		if (response.Ok && IsRevoked(response.Body))
		{
			// A withdrawn key must be forgotten here, not merely reported - otherwise the beta
			// firmware keeps offering itself to a PC the service has put out of bounds.
			_store.Clear();
			// Key is null rather than CurrentKey(), because the store has just been cleared.
			return new KeyRefresh(KeyRefreshOutcome.Revoked,
				"Beta access for this PC has been withdrawn. Stable firmware and every recovery remain fully available.",
				Key: null);
		}

		// Any other failure, such as a 500, leaves the held key in place and reports it.
		if (!response.Ok)
			return new KeyRefresh(KeyRefreshOutcome.Rejected, "The service did not return a usable key this time.", CurrentKey());

		// A 2xx body with no string "key" field means registered but no key yet.
		return ApplyKeyBody(response.Body, new KeyRefresh(KeyRefreshOutcome.NoKeyYet,
			"Registered - no beta key issued for this PC yet.", CurrentKey()));
	}

	/// <summary>
	/// Sends the accumulated anonymous telemetry and, only on a confirmed delivery, clears what
	/// was sent.
	/// </summary>
	public async Task<ReportResult> ReportAsync(CancellationToken ct)
	{
		IReadOnlyList<TelemetryEvent> events = _spool.Read();
		// An empty spool sends no request and counts as success with zero records.
		if (events.Count == 0)
			return new ReportResult(true, 0, "No new beta activity to send.");

		DeviceRecord device = _identity.Resolve(_appVersion);
		// Telemetry carries only the identity fields, not the os, locale or time-zone fields that
		// BuildBody adds.
		var payload = new Dictionary<string, object?>
		{
			["installId"] = device.InstallId,
			["fingerprint"] = device.Fingerprint,
			["appVersion"] = device.AppVersion,
			["events"] = events,
		};

		LicensingResponse response = await _transport.PostJsonAsync(
			"telemetry", JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);

		// The spool is cleared only on a 2xx. Otherwise the events stay for the next call, and
		// zero is reported as sent.
		if (response.Ok)
		{
			_spool.Clear();
			return new ReportResult(true, events.Count, $"Sent {events.Count} beta activity records.");
		}

		return new ReportResult(false, 0,
			response.Unreachable ? "Offline - beta activity will be sent next time." : "The service did not accept the beta activity this time.");
	}

	/// <summary>
	/// Loaded against today's UTC date, with the fault discarded. Null when no key is held or the
	/// store will not return one for today.
	/// </summary>
	private VerifiedOwnerKey? CurrentKey() =>
		_store.Load(DateOnly.FromDateTime(DateTime.UtcNow), out _);

	/// <summary>Imports a key handed back by the service, or reports that there is none yet.</summary>
	private KeyRefresh ApplyKeyBody(string body, KeyRefresh whenNone)
	{
		string? key = ExtractKey(body);
		if (key is null)
			return whenNone;

		// Read before Import, which may replace the stored key.
		string? previousKeyId = CurrentKey()?.Claims.KeyId;

		// A key the service hands out goes through the store's own checks before it is kept -
		// the server's word is never taken on trust. Any fault yields
		// <see cref="KeyRefreshOutcome.Rejected"/>; the distinction lives in the detail string.
		OwnerKeyFault fault = _store.Import(key, DateOnly.FromDateTime(DateTime.UtcNow), out VerifiedOwnerKey? imported);
		// After a failed import the held key is read again and reported as current.
		if (fault != OwnerKeyFault.None || imported is null)
			return new KeyRefresh(KeyRefreshOutcome.Rejected,
				OwnerKeyCodec.Explain(fault), CurrentKey());

		// Compared by KeyId. With no previous key, previousKeyId is null, so any imported key
		// counts as Updated.
		bool changed = !string.Equals(previousKeyId, imported.Claims.KeyId, StringComparison.Ordinal);
		return new KeyRefresh(changed ? KeyRefreshOutcome.Updated : KeyRefreshOutcome.Unchanged,
			changed
				? $"Beta access is active for {string.Join(", ", imported.Claims.Products)}."
				: "Beta access confirmed - unchanged.",
			imported);
	}

	// --------------------------------------------------------------- internals

	/// <summary>
	/// A request body is never built by string concatenation - every free-text value (an email
	/// address, a label) is JSON-escaped by the serialiser, so a crafted value cannot inject
	/// additional fields into the request.
	/// </summary>
	private static string BuildBody(DeviceRecord device, params (string Field, string Value)[] extras)
	{
		var fields = new Dictionary<string, object?>
		{
			["installId"] = device.InstallId,
			["fingerprint"] = device.Fingerprint,
			["os"] = device.Os,
			["arch"] = device.Arch,
			["appVersion"] = device.AppVersion,
			["locale"] = device.Locale,
			["timeZone"] = device.TimeZone,
		};
		// Uses the indexer rather than Add, so an extra with the same name as a base field
		// replaces it instead of throwing.
		foreach ((string field, string value) in extras)
			fields[field] = value;
		return JsonSerializer.Serialize(fields);
	}

	/// <summary>Reads a field out of a JSON object body, tolerating a body that is not one.</summary>
	private static string? ReadString(string? body, string field)
	{
		// Null or blank bodies return null without trying to parse.
		if (string.IsNullOrWhiteSpace(body))
			return null;
		try
		{
			using JsonDocument doc = JsonDocument.Parse(body);
			// An array or scalar root, or a field that is not a string, gives null rather than
			// throwing.
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return null;
			if (doc.RootElement.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String)
				return value.GetString();
			return null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static bool ReadBool(string? body, string field)
	{
		if (string.IsNullOrWhiteSpace(body))
			return false;
		try
		{
			using JsonDocument doc = JsonDocument.Parse(body);
			// Only a JSON literal true counts. The string "true" or the number 1 reads as false.
			return doc.RootElement.ValueKind == JsonValueKind.Object
				&& doc.RootElement.TryGetProperty(field, out JsonElement value)
				&& value.ValueKind == JsonValueKind.True;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	/// <summary>Extracts the signed token from a service reply.</summary>
	private static string? ExtractKey(string? body) => ReadString(body, "key");

	/// <summary>Whether the service has withdrawn this install's beta.</summary>
	private static bool IsRevoked(string? body) => ReadBool(body, "revoked");

	/// <summary>Whether the service reports "registered, but nothing to issue yet".</summary>
	private static bool IsPending(string? body) => ReadBool(body, "pending");

	/// <summary>The service's own wording when it gave one, otherwise a local fallback.</summary>
	private static string MessageOr(LicensingResponse response, string fallback)
	{
		string? message = ReadString(response.Body, "message");
		// An empty message falls back just like a missing one.
		return message is { Length: > 0 } ? message : fallback;
	}
}
