// The start: does the engine's part through the engine stand-in, and a game's part.
//   dotnet run --project example -- HOST PORT TEXT...
//   dotnet run --project example -- --mocked TEXT...
using System;
using System.Linq;
using System.Threading;
using com.torvinex.rpc;
using raksha;
using UnityEngine;

namespace Example
{
	public static class Program
	{
		public static int Main(string[] args) {
			var mocked = args.Length > 0 && args[0] == "--mocked";
			// Mocked mode needs the flag plus one text, a live run needs host, port and one text;
			// fewer arguments give exit code 2.
			if(args.Length < (mocked ? 2 : 3)) {
				Console.Error.WriteLine("usage: HOST PORT TEXT... | --mocked TEXT...");
				return 2;
			}
			var config = new RpcServicesConfig { Mocked = mocked };
			if(!mocked) {
				config.NetConfig.host = args[0];
				config.NetConfig.port = int.Parse(args[1]);
			}
			// The texts start after the flag, or after host and port.
			var texts = args.Skip(mocked ? 1 : 2).ToArray();

			var rpc = RpcServices.Create(config, new ExampleHandler());
			var service = new EchoService();
			rpc.Register(service);
			// An hour from now, as milliseconds since RakshaConstants.Epoch.
			var expiry = DateTime.UtcNow.AddHours(1) - RakshaConstants.Epoch;
			rpc.Authentication = new AuthTicket { Ticket = "example-ticket", Clide = "example-clide", ExpiryTime = (long)expiry.TotalMilliseconds };
			Console.WriteLine(rpc.Authentication);
			rpc.Connect();

			var commands = texts.Select(text => new EchoCommand(text)).ToArray();
			for(int i = 0; i < texts.Length; ++i) {
				service.Execute(commands[i]);
				service.Queue(new ShownAudit(texts[i]));
			}
			service.Flush();
			// Replies arrive only as frames are played, so the loop stops once every command has
			// one, or after 300 frames, about five seconds of 16 ms sleeps.
			for(int frame = 0; frame < 300 && commands.Any(c => c.Reply == null); ++frame) {
				Engine.PlayFrame(1 / 60f);
				Thread.Sleep(16);
			}
			rpc.Disconnect(1);

			for(int i = 0; i < texts.Length; ++i) {
				Console.WriteLine(commands[i].Reply != null ? "answered: " + commands[i].Reply : "no reply to: " + texts[i]);
			}
			// The exit code is 0 only when every text was answered, and 1 otherwise.
			return commands.All(c => c.Reply != null) ? 0 : 1;
		}
	}
}
