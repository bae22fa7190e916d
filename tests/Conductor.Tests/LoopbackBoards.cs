/*
 * Serves an EmulatedReplaceableFleet of two boards over real HTTP on loopback, so code that talks
 * HTTP to boards can be tested against it. The constructor takes two free ports, registers both as
 * prefixes on one HttpListener and starts a background loop. The loop routes each request to the
 * fleet by the port it arrived on: POST requests go through PostDetailedAsync, and every other
 * method goes through GetAsync.
 */
namespace Conductor.Tests;

using System.Net;
using System.Net.Sockets;
using System.Text;
using Conductor.S2.Emulation;

/// <summary>Two emulated Servo-8s answering HTTP on loopback ports, as stubs/BoardStandIn serves them.</summary>
public sealed class LoopbackBoards : IDisposable
{
	private readonly HttpListener _listener = new();

	public LoopbackBoards()
	{
		Ips = [$"127.0.0.1:{FreePort()}", $"127.0.0.1:{FreePort()}"];
		// Boards are built in the order of Ips: the first is serv8-0 with 401, the second serv8-1
		// with 402.
		Fleet = new(Ips.Select((ip, n) => new EmulatedReplaceableBoard(ip, $"serv8-{n}", 401 + (uint)n)));
		foreach (var ip in Ips)
			_listener.Prefixes.Add($"http://{ip}/");
		_listener.Start();
		_ = Task.Run(ServeAsync);
	}

	public string[] Ips { get; }

	public EmulatedReplaceableFleet Fleet { get; }

	/// <summary>A loopback port nothing listens on.</summary>
	internal static int FreePort()
	{
		// Port 0 lets the operating system choose a free port. The listener is stopped straight
		// away so the port can be reused, though nothing reserves it between here and its later
		// use.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	private async Task ServeAsync()
	{
		while (true)
		{
			var context = await _listener.GetContextAsync();
			var (ip, path) = ($"127.0.0.1:{context.Request.Url!.Port}", context.Request.Url.AbsolutePath);
			string? body;
			if (context.Request.HttpMethod == "POST")
			{
				var answer = await Fleet.PostDetailedAsync(ip, path, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
				(context.Response.StatusCode, body) = (answer.StatusCode, answer.Body);
			}
			else
			{
				body = await Fleet.GetAsync(ip, path);
				// A null body from the fleet means no such path. It becomes a 404 with an empty
				// body.
				context.Response.StatusCode = body is null ? 404 : 200;
			}
			context.Response.Close(Encoding.UTF8.GetBytes(body ?? ""), false);
		}
	}

	public void Dispose() => _listener.Close();
}
