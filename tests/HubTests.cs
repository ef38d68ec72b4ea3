/*
 * Checks the hub's one-time setup, its per-type service registration and the mocked execution
 * path. Each test builds its hub through the shared Create helper, which sets up the hub,
 * registers the echo service and sets the ticket, and GameTest.Dispose destroys the hub
 * afterwards.
 */
using System;
using com.torvinex.rpc;
using Example;
using UnityEngine;
using Xunit;

public class HubTests : GameTest
{
	[Fact]
	public void SetupRunsOnceWithConfigAndHandler() {
		Create();
		Assert.Same(handler, rpc.Handler);
		// Create has already run Setup, so a second Setup on the same hub throws, even with a
		// fresh config.
		Assert.Throws<Exception>(() => rpc.Setup(new RpcServicesConfig(), handler));
		// Refused Setups leave their behaviours on the given object, destroyed here.
		var given = new GameObject("given");
		// A null config or a null handler is refused with ArgumentNullException even when a target
		// object is given.
		Assert.Throws<ArgumentNullException>(() => RpcServices.Create(null, handler, given));
		Assert.Throws<ArgumentNullException>(() => RpcServices.Create(new RpcServicesConfig(), null, given));
		UnityEngine.Object.Destroy(given);
	}

	[Fact]
	public void ServicesAreRegisteredOncePerType() {
		// A hub added as a bare component never ran Setup, so Register refuses it.
		var bare = new GameObject("bare").AddComponent<RpcServices>();
		Assert.Throws<Exception>(() => bare.Register(new EchoService()));
		UnityEngine.Object.Destroy(bare);

		Create();
		Assert.Same(service, rpc.GetService(typeof(EchoService)));
		Assert.Same(service, rpc.GetService<EchoService>());
		Assert.Same(rpc, service.Parent);
		Assert.Throws<ArgumentNullException>(() => rpc.Register(null));
		// The same type is refused a second time, even as a different instance.
		Assert.Throws<Exception>(() => rpc.Register(new EchoService()));
	}

	/// <summary>
	/// Has no mocked reply, so in mocked mode executing it throws NotImplementedException.
	/// </summary>
	private class UnmockedCommand : AbstractRpcCommand<TextMessage, TextMessage>
	{
		public override int RpcTypeCode { get { return 3; } }
		protected override void PopulateRequest(TextMessage request) { }
		protected override void HandleResponse(TextMessage response) { }
	}

	[Fact]
	public void MockedCommandsCompleteLocally() {
		// In mocked mode Execute completes at once: the reply is set without playing a frame, no
		// connection is opened and the server receives nothing.
		Create(mocked: true).Connect();
		var cmd = new EchoCommand("hello");
		service.Execute(cmd);
		Assert.Equal("hello", cmd.Reply);
		Assert.True(cmd.HasReceived);
		Assert.False(rpc.HasConnection);
		Assert.False(rpc.Sending);
		Assert.Empty(server.Received);
		Assert.Throws<NotImplementedException>(() => service.Execute(new UnmockedCommand()));
		// A command that threw leaves the service free to run the next.
		var next = new EchoCommand("next");
		service.Execute(next);
		Assert.Equal("next", next.Reply);
	}
}
