// Stand-in for S2 Servo-8 boards on the network: one emulated board (the project's own
// EmulatedReplaceableBoard, served through EmulatedReplaceableFleet) per port on 127.0.0.1,
// answering GET /api/status, GET /api/settings (the settings object of its export),
// GET /api/settings/export, POST /api/settings/import and POST /api/actions/reboot. A board's address is "127.0.0.1:<port>" (what --ips takes); the
// n-th port's board is serv8-standin<n> with CAN id 400+n. A board that is silent (restarting)
// answers 503.
// Start: dotnet run --project stubs/BoardStandIn -- 8081 8082
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Conductor.S2.Emulation;

var ports = args.Length > 0 ? args.Select(int.Parse).ToArray() : [8081];
var fleet = new EmulatedReplaceableFleet(ports.Select((port, n) =>
	new EmulatedReplaceableBoard($"127.0.0.1:{port}", $"serv8-standin{n + 1}", (uint)(401 + n))));
using var listener = new HttpListener();
for (var n = 0; n < ports.Length; n++)
{
	listener.Prefixes.Add($"http://127.0.0.1:{ports[n]}/");
	Console.WriteLine($"Servo-8 stand-in serv8-standin{n + 1} (CAN id {401 + n}) on http://127.0.0.1:{ports[n]}/");
}
listener.Start();
while (true)
{
	var context = listener.GetContext();
	var ip = $"127.0.0.1:{context.Request.Url!.Port}";
	var path = context.Request.Url.AbsolutePath;
	int status;
	string? body;
	if (context.Request.HttpMethod == "POST")
	{
		using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
		var answer = await fleet.PostDetailedAsync(ip, path, reader.ReadToEnd());
		(status, body) = answer.Transported ? (answer.StatusCode, answer.Body) : (503, null);
	}
	else
	{
		body = await fleet.GetAsync(ip, path == "/api/settings" ? "/api/settings/export" : path);
		if (path == "/api/settings" && body is not null) body = JsonNode.Parse(body)!["settings"]!.ToJsonString();
		status = body is null ? path is "/api/status" or "/api/settings" or "/api/settings/export" ? 503 : 404 : 200;
	}
	Console.WriteLine($"{context.Request.HttpMethod} {ip}{path} -> {status}");
	context.Response.StatusCode = status;
	context.Response.ContentType = "application/json";
	if (body is not null) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
	context.Response.Close();
}
