// Stand-in for the licensing service (HttpLicensingTransport.DefaultBaseUrl): answers the four
// paths LicensingClient posts to - register, verify, key, telemetry - on 127.0.0.1, under any
// base path. As a licence server's stand-in it always refuses: it reads each request and answers
// with a refusal naming what was asked. It never sends a code and never issues a key.
// Start: dotnet run --project stubs/LicensingStandIn -- <port>
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 8478;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"licensing stand-in on http://127.0.0.1:{port}/ - refuses everything");
while (true)
{
	var context = listener.GetContext();
	var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
	var ask = path[(path.LastIndexOf('/') + 1)..];
	using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
	JsonElement body = default;
	try { body = JsonDocument.Parse(reader.ReadToEnd()).RootElement; } catch (JsonException) { }
	string Field(string name) =>
		body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.ToString() : "(none)";
	var (status, message) = ask switch
	{
		"register" => (403, $"Registration refused for {Field("email")}: this licensing stand-in sends no codes."),
		"verify" => (403, $"Code {Field("code")} for {Field("email")} refused: this licensing stand-in registers no one."),
		"key" => (404, $"No key for install {Field("installId")}: this licensing stand-in registers no one and issues no keys."),
		"telemetry" => (403, $"{(body.ValueKind == JsonValueKind.Object && body.TryGetProperty("events", out var e) && e.ValueKind == JsonValueKind.Array ? e.GetArrayLength() : 0)} usage records from install {Field("installId")} refused: this licensing stand-in accepts none."),
		_ => (404, $"No such licensing path: {path}"),
	};
	Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status} {message}");
	var bytes = JsonSerializer.SerializeToUtf8Bytes(new { message });
	context.Response.StatusCode = status;
	context.Response.ContentType = "application/json";
	context.Response.OutputStream.Write(bytes);
	context.Response.Close();
}
