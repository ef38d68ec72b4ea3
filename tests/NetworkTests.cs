/*
 * Runs the client against the in-process GameServer over a real connection. It checks how a
 * connection success or failure is reported, what headers a sent command carries, how an error in
 * one response reaches the command, and how a dropped connection is retried. Results arrive only
 * as frames run, so each check waits through Play.
 */
using System;
using System.Linq;
using com.torvinex.network.proto;
using com.torvinex.rpc;
using Example;
using raksha;
using Xunit;

public class NetworkTests : GameTest
{
	[Fact]
	public void ConnectReachesTheServerOrReportsAnError() {
		Connect();
		Assert.True(rpc.HasConnection);
		Assert.Contains("connected", handler.Heard);

		// Destroying the first hub and stopping the server leaves the port closed for the second
		// Create; a new handler makes Heard hold only the second attempt's messages.
		UnityEngine.Object.Destroy(rpc);
		server.Stop();
		handler = new ExampleHandler();
		Create().Connect();
		Assert.True(Play(() => handler.Heard.Contains("network error ConnectionFailed")));
		Assert.False(rpc.Connected);
	}

	[Fact]
	public void CommandGetsItsReplyWithHeadersSent() {
		Connect();
		var cmd = new EchoCommand("hello");
		service.Execute(cmd);
		// The same command instance cannot be executed again while its first run is pending.
		Assert.Throws<Exception>(() => service.Execute(cmd));
		Assert.Throws<ArgumentNullException>(() => service.Execute(null));
		Assert.True(Play(() => cmd.Reply != null));
		Assert.Equal("hello", cmd.Reply);

		// Single proves one message for one command; the header's authentication and clide fields
		// come from the ticket set in Create.
		var (header, batch) = server.Received.Single();
		Assert.Equal("echo", header.service);
		Assert.Equal("example-1.0", header.version);
		Assert.Equal("ticket-1", header.authentication);
		Assert.Equal("clide-1", header.clide);
		Assert.False(string.IsNullOrEmpty(header.tokenid));
		Assert.Equal("ticket-1", batch.authenticationTicket);
		Assert.Equal("example-1.0", batch.clientVersion);
		Assert.Equal("example", ProtoInput.FromBytes<ExampleHeader>(batch.batchHeader).session);
		Assert.Equal("EchoCommand", ProtoInput.FromBytes<ExampleHeader>(batch.requests[0].header).command);
	}

	[Fact]
	public void ErrorInAReplyReachesCommandAndHandler() {
		// The server echoes the batch but puts error 7 on its only response, so the command gets
		// Error and no Reply, and the handler hears the error.
		server.Reply = (header, batch) => {
			var reply = GameServer.Echo(batch);
			reply.responses[0].error = new RpcError { code = 7, message = "boom" };
			return reply;
		};
		Connect();
		var cmd = new EchoCommand("hello");
		service.Execute(cmd);
		Assert.True(Play(() => cmd.Error != null));
		Assert.Equal(7, cmd.Error.code);
		Assert.Contains("error 7 boom", handler.Heard);
		Assert.Null(cmd.Reply);
	}

	[Fact]
	public void DroppedConnectionIsRetried() {
		Connect();
		// Kept so the second server can listen at the address the client keeps retrying.
		var port = server.Port;
		server.Stop();
		Assert.True(Play(() => handler.Heard.Contains("disconnected")));
		var back = new GameServer(port);
		try {
			// The reconnect shows up as a request to the "ping" service on the new server.
			Assert.True(Play(() => back.Received.Any(r => r.header.service == "ping")));
			Assert.True(rpc.Connected);
		} finally {
			back.Stop();
		}
		// Stopping the second server yields a second "disconnected"; retries then give up, which
		// is given 10 seconds instead of the default 5.
		Assert.True(Play(() => handler.Heard.Count(h => h == "disconnected") == 2));
		Assert.True(Play(() => handler.Heard.Contains("network error RetriesExhausted"), 10));
	}
}
