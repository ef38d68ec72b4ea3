using System;
using System.Linq;
using System.Threading;
using com.torvinex.rpc;
using Example;
using UnityEngine;
using Xunit;

// The engine stand-in, the server clock and the network logger are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Joins the library as the example does: RpcServices.Create, Register, Connect, then frames.
/// </summary>
public abstract class GameTest : IDisposable
{
	protected readonly GameServer server = new GameServer(0);
	protected readonly EchoService service = new EchoService();
	protected ExampleHandler handler = new ExampleHandler();
	protected RpcServices rpc;

	protected RpcServices Create(bool mocked = false) {
		var config = new RpcServicesConfig { Mocked = mocked };
		config.NetConfig.host = "localhost";
		config.NetConfig.port = server.Port;
		rpc = RpcServices.Create(config, handler);
		rpc.Register(service);
		rpc.Authentication = new AuthTicket { Ticket = "ticket-1", Clide = "clide-1" };
		return rpc;
	}

	protected void Connect() {
		Create().Connect();
		Assert.True(Play(() => rpc.Connected));
	}

	/// <summary>
	/// Plays frames until the condition holds or the seconds run out.
	/// </summary>
	protected static bool Play(Func<bool> until, double seconds = 5, float deltaTime = 1 / 60f) {
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while(!until()) {
			if(DateTime.UtcNow > end) {
				return false;
			}
			Engine.PlayFrame(deltaTime);
			Thread.Sleep(2);
		}
		return true;
	}

	protected BatchRequest[] Batches() {
		return server.Received.Select(r => r.batch).Where(b => b != null).ToArray();
	}

	public void Dispose() {
		if(rpc) {
			UnityEngine.Object.Destroy(rpc);
		}
		server.Stop();
	}
}
