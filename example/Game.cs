// A game's part, as a caller of the library writes it: its handler, one service with its own
// headers, one command and one audit.
using System;
using System.Collections.Generic;
using com.torvinex.network;
using com.torvinex.network.proto;
using com.torvinex.rpc;
using raksha;

namespace Example
{
	public class TextMessage : ProtoItem {
		public string text = string.Empty;
		protected override void ReadKey(int _key, ProtoInput _input) {
			if(_key == 1) {
				this.text = _input.ReadString ();
			} else {
				_input.Skip();
			}
		}
		public override void Write(ProtoOutput _output) {
			_output.Write(1, text);
		}
	}

	/// <summary>
	/// The service's header: session in a batch's header, command in a request's.
	/// </summary>
	public class ExampleHeader : ProtoItem {
		public string session;
		public string command;
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.session = _input.ReadString ();
					break;
				case 2:
					this.command = _input.ReadString ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		public override void Write(ProtoOutput _output) {
			_output.Write(1, session);
			_output.Write(2, command);
		}
	}

	/// <summary>
	/// Prints each call it gets, and keeps them in Heard.
	/// </summary>
	public class ExampleHandler : IRpcServicesHandler {
		public readonly List<string> Heard = new List<string>();

		public string AppVersion { get { return "example-1.0"; } }

		public void OnNetworkConnected() {
			Say("connected");
		}

		public void OnNetworkDisconnected() {
			Say("disconnected");
		}

		public void PopulateClientServerHeader(ClientServerMessageHeader header) {
		}

		public virtual bool ReceiveServerClientHeader(ServerClientMessageHeader header) {
			if(header.status != ResponseStatus.OK) {
				Say("refused server header " + header.status);
			}
			return header.status == ResponseStatus.OK;
		}

		public void ReceivedUnhandledError(RpcError error) {
			Say("error " + error.code + " " + error.message);
		}

		public void OnNetworkError(NetworkErrorType error) {
			Say("network error " + error);
		}

		private void Say(string line) {
			Heard.Add(line);
			Console.WriteLine(line);
		}
	}

	public class EchoService : AbstractRpcService<ExampleHeader, ExampleHeader, ExampleHeader, ExampleHeader> {
		public string Session = "example";

		public override string ServiceName { get { return "echo"; } }

		protected override void PopulateBatchRequestHeader(ExampleHeader header) {
			header.session = Session;
		}

		// A reply that belongs to another session is dropped.
		protected override bool ReceivedBatchResponseHeader(ExampleHeader header) {
			return header.session == Session;
		}

		protected override void PopulatePreRequestHeader(ExampleHeader header, IAuditCommand cmd) {
			header.command = cmd.GetType().Name;
		}

		protected override bool ReceivedResponseHeader(ExampleHeader header) {
			return true;
		}
	}

	/// <summary>
	/// Sends a text; the reply's text lands in Reply.
	/// </summary>
	public class EchoCommand : AbstractRpcCommand<TextMessage, TextMessage> {
		private readonly string text;
		private readonly FlushMode flushMode;
		public string Reply;
		public RpcError Error;

		public EchoCommand(string text, FlushMode flushMode = FlushMode.Immediate) {
			this.text = text;
			this.flushMode = flushMode;
		}

		public override int RpcTypeCode { get { return 1; } }
		public override FlushMode FlushMode { get { return flushMode; } }

		protected override void PopulateRequest(TextMessage request) {
			request.text = text;
		}

		protected override void HandleResponse(TextMessage response) {
			Reply = response.text;
			Console.WriteLine("reply: " + Reply);
		}

		public override void HandleMocked() {
			HandleResponse(new TextMessage { text = text });
		}

		public override bool ReceivedError(RpcError error) {
			Error = error;
			return base.ReceivedError(error);
		}
	}

	/// <summary>
	/// Fire and forget: tells the server that a text was shown.
	/// </summary>
	public class ShownAudit : AbstractAuditCommand<TextMessage> {
		private readonly string text;
		private readonly float customTimeoutSeconds;

		public ShownAudit(string text, float customTimeoutSeconds = 0) {
			this.text = text;
			this.customTimeoutSeconds = customTimeoutSeconds;
		}

		public override int RpcTypeCode { get { return 2; } }
		public override float CustomTimeoutSeconds { get { return customTimeoutSeconds; } }

		protected override void PopulateRequest(TextMessage request) {
			request.text = text;
		}
	}
}
