/*
 * Pins the service's queuing and reply rules: when each flush mode sends, how audits share a
 * timeout, when a coroutine ends, how server time moves, which replies are dropped, how batch and
 * missing-response errors spread, what pause, disconnect and destroy do, and what the network
 * logger sees. Most tests shape one exchange with ReplyWith and run it with ExecuteBatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.torvinex.network;
using com.torvinex.network.proto;
using com.torvinex.rpc;
using Example;
using raksha;
using UnityEngine;
using Xunit;

public class RuleTests : GameTest
{
	[Fact]
	public void FlushModesDecideWhenRequestsGo() {
		Connect();
		var queuedAtPreFlush = new List<int>();
		// Records the queue size at each flush; the final check expects three flushes, holding 1,
		// 1 and 11 requests.
		service.PreFlush = () => queuedAtPreFlush.Add(service.NumRequestsQueued);

		// A NextFrame command stays queued until exactly one frame is played.
		service.Execute(new EchoCommand("next", FlushMode.NextFrame));
		Assert.Equal(1, service.NumRequestsQueued);
		Engine.PlayFrame(1 / 60f);
		Assert.Equal(0, service.NumRequestsQueued);
		Assert.True(Play(() => !rpc.Sending));

		service.Execute(new EchoCommand("batched", FlushMode.Batched));
		// The Batched command survives four one-second frames and leaves on the fifth, so here its
		// wait is over 4 and at most 5 seconds of frame time.
		for(int i = 0; i < 4; ++i) {
			Engine.PlayFrame(1f);
		}
		Assert.Equal(1, service.NumRequestsQueued);
		Engine.PlayFrame(1f);
		Assert.Equal(0, service.NumRequestsQueued);
		Assert.True(Play(() => !rpc.Sending));

		// Ten Batched commands stay queued; the eleventh sets off a flush that carries all 11 in
		// one batch.
		var commands = BatchedCommands(11);
		foreach(var cmd in commands.Take(10)) {
			service.Execute(cmd);
		}
		Assert.Equal(10, service.NumRequestsQueued);
		service.Execute(commands[10]);
		Assert.True(Play(() => commands.All(c => c.Reply != null)));
		Assert.Equal(11, Batches().Last().requests.Length);
		Assert.Equal(new[] { 1, 1, 11 }, queuedAtPreFlush);
	}

	[Fact]
	public void AuditsGoTogetherUnderTheSmallestTimeout() {
		// The server never answers, so the queued audits can only end by timing out.
		server.Reply = (header, batch) => null;
		Connect();
		// Both audits go in one batch, and the timeout is heard within 3 seconds, so the 0.3
		// second timeout ruled rather than the 8 second one.
		service.Queue(new ShownAudit("a", 8));
		service.Queue(new ShownAudit("b", 0.3f));
		Assert.Equal(2, service.NumRequestsQueued);
		service.Flush();
		Assert.True(Play(() => handler.Heard.Contains("refused server header Timeout"), 3));
		Assert.Equal(2, Batches().Single().requests.Length);

		handler.Heard.Clear();
		// An audit with no timeout given produces no handler message within one second.
		service.Queue(new ShownAudit("c"));
		service.Flush();
		Assert.False(Play(() => handler.Heard.Count > 0, 1));
	}

	/// <summary>
	/// Resumes only after the nested coroutine has finished, so then sees the command's state at
	/// that point.
	/// </summary>
	private static IEnumerator WaitFor(Coroutine coroutine, Action then) {
		yield return coroutine;
		then();
	}

	[Fact]
	public void CoroutineEndsOnceTheReplyIsHandled() {
		Connect();
		var cmd = new EchoCommand("co");
		string replyAtEnd = null;
		var ended = false;
		rpc.StartCoroutine(WaitFor(service.ExecuteCoroutine(cmd), () => { ended = true; replyAtEnd = cmd.Reply; }));
		// Sending is already true right after the coroutine starts, before any frame has been
		// played.
		Assert.True(rpc.Sending);
		Assert.True(Play(() => ended));
		Assert.Equal("co", replyAtEnd);
	}

	private static EchoCommand[] BatchedCommands(int count) {
		return Enumerable.Range(0, count).Select(i => new EchoCommand("c" + i, FlushMode.Batched)).ToArray();
	}

	/// <summary>
	/// Queues count Batched commands, flushes them at once and plays until nothing is sending, so
	/// the reply has been handled before the caller checks the commands.
	/// </summary>
	private EchoCommand[] ExecuteBatch(int count) {
		var commands = BatchedCommands(count);
		foreach(var cmd in commands) {
			service.Execute(cmd);
		}
		service.Flush();
		Assert.True(Play(() => !rpc.Sending));
		return commands;
	}

	/// <summary>
	/// The server echoes each batch and then lets change alter the reply.
	/// </summary>
	private void ReplyWith(Action<BatchResponse> change) {
		server.Reply = (header, batch) => {
			var reply = GameServer.Echo(batch);
			change(reply);
			return reply;
		};
	}

	[Fact]
	public void ServerTimeOnlyMovesForward() {
		// 3600000 ms puts the server an hour ahead of the local clock.
		var ahead = ServerTime.NowMs + 3600000;
		ReplyWith(r => r.serverTime = ahead);
		Connect();
		ExecuteBatch(1);
		// The clock takes on the server's time, allowing 5 seconds for the exchange.
		Assert.InRange(ServerTime.NowMs - ahead, 0, 5000);
		// A reply half an hour behind does not move the clock back.
		ReplyWith(r => r.serverTime = ahead - 1800000);
		ExecuteBatch(1);
		Assert.True(ServerTime.NowMs >= ahead);
	}

	[Fact]
	public void RefusedHeadersDropTheReply() {
		// A batch header with a different session is refused, so the command gets neither a reply
		// nor an error.
		ReplyWith(r => r.batchHeader = new ExampleHeader { session = "other" }.ToBytes());
		Connect();
		var cmd = ExecuteBatch(1)[0];
		Assert.Null(cmd.Reply);
		Assert.Null(cmd.Error);
	}

	private class RefusingHandler : ExampleHandler
	{
		public override bool ReceiveServerClientHeader(ServerClientMessageHeader header) {
			return false;
		}
	}

	[Fact]
	public void ServerHeaderRefusedByTheHandlerDropsTheReply() {
		// The handler refuses every server header; the reply is dropped and no second batch is
		// sent.
		handler = new RefusingHandler();
		Connect();
		var cmd = ExecuteBatch(1)[0];
		Assert.Single(Batches());
		Assert.Null(cmd.Reply);
		Assert.Null(cmd.Error);
	}

	[Fact]
	public void BatchErrorReachesHandlerAndEveryPendingCommand() {
		// A batch-level error 9 reaches both commands, and the handler hears it three times for
		// this two-command batch.
		ReplyWith(r => r.error = new RpcError { code = 9, message = "down" });
		Connect();
		var commands = ExecuteBatch(2);
		Assert.All(commands, c => Assert.Equal(9, c.Error.code));
		Assert.Equal(3, handler.Heard.Count(h => h == "error 9 down"));
	}

	[Fact]
	public void MissingAndStoppedResponsesGetMissingResponse() {
		// The server returns only the first response, so the second command gets code -1 with
		// "missing-response".
		ReplyWith(r => r.responses = r.responses.Take(1).ToArray());
		Connect();
		var commands = ExecuteBatch(2);
		Assert.Equal("c0", commands[0].Reply);
		Assert.Equal(-1, commands[1].Error.code);
		Assert.Equal("missing-response", commands[1].Error.message);

		// The first response now carries error 4; the second response is still in the echo, yet
		// its command gets "missing-response", so an error stops the handling of later responses
		// in the batch.
		ReplyWith(r => r.responses[0].error = new RpcError { code = 4 });
		commands = ExecuteBatch(2);
		Assert.Equal(4, commands[0].Error.code);
		Assert.Null(commands[1].Reply);
		Assert.Equal("missing-response", commands[1].Error.message);
	}

	[Fact]
	public void PauseFlushesAndResumeConnectsAgain() {
		Connect();
		var cmd = new EchoCommand("paused", FlushMode.Batched);
		service.Execute(cmd);
		// Pausing flushes the queued Batched command at once, with the reply present without a
		// frame, and closes the connection; resuming connects again.
		Engine.SendApplicationPause(true);
		Assert.Equal("paused", cmd.Reply);
		Assert.False(rpc.HasConnection);
		Engine.SendApplicationPause(false);
		Assert.True(Play(() => rpc.Connected));
		Assert.Equal(2, handler.Heard.Count(h => h == "connected"));
	}

	[Fact]
	public void DisconnectFlushesAndDestroyDisposes() {
		Connect();
		var cmd = new EchoCommand("last");
		service.Execute(cmd);
		// Disconnect flushes the pending command before closing, so the reply is set at once.
		rpc.Disconnect(2);
		Assert.Equal("last", cmd.Reply);
		Assert.Contains("disconnected", handler.Heard);
		Assert.False(rpc.HasConnection);

		rpc.Connect();
		Assert.True(Play(() => rpc.Connected));
		var network = rpc.network;
		// Destroying the hub releases its network, which is kept here so its state can still be
		// read and found Idle.
		UnityEngine.Object.Destroy(rpc);
		Assert.False(rpc.HasNetwork);
		Assert.Equal(NetworkState.Idle, network.ConnectionInfo.State);
	}

	/// <summary>
	/// Records each executed request by id and each flushed batch by its request count.
	/// </summary>
	private class TrafficLog : INetworkLogger
	{
		public readonly List<string> Lines = new List<string>();

		public void LogExecCmd(IRpcService service, IAuditCommand cmd, Request req, ProtoItem header, ProtoItem body) {
			Lines.Add("exec " + req.id);
		}

		public void LogFlushingBatch(IRpcService service, ClientServerMessageHeader header, BatchRequest batch) {
			Lines.Add("flush " + batch.requests.Length);
		}
	}

	[Fact]
	public void NetworkLoggerSeesCommandsAndBatches() {
		var log = new TrafficLog();
		// The logger is static on EchoService, so it is cleared in finally to keep it out of later
		// tests.
		EchoService.NetworkLogger = log;
		try {
			Connect();
			ExecuteBatch(2);
		} finally {
			EchoService.NetworkLogger = null;
		}
		// Request ids start at 1 on this hub, and both execs come before the single flush.
		Assert.Equal(new[] { "exec 1", "exec 2", "flush 2" }, log.Lines);
	}
}
