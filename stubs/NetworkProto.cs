// Replacement for com.torvinex.network.proto: the message headers that travel in front of each
// payload, written in the style of src/Request.cs.
using raksha;

namespace com.torvinex.network.proto {
	public enum Platform {
		Android,
		iOS,
		Mac,
		Windows,
		UnknownPlatform
	}

	public enum ResponseStatus {
		OK,
		Timeout
	}

	public class ClientServerMessageHeader : ProtoItem {
		public string service;
		public string tokenid;
		public string version;
		public bool supportsCompression;
		public Platform platform = Platform.UnknownPlatform;
		public string authentication;
		public string clide;
		public ClientServerMessageHeader(RakshaRoot root) : base(root) { }
		public ClientServerMessageHeader() { }
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.service = _input.ReadString ();
					break;
				case 2:
					this.tokenid = _input.ReadString ();
					break;
				case 3:
					this.version = _input.ReadString ();
					break;
				case 4:
					this.supportsCompression = _input.ReadInt () != 0;
					break;
				case 5:
					this.platform = (Platform)_input.ReadInt ();
					break;
				case 6:
					this.authentication = _input.ReadString ();
					break;
				case 7:
					this.clide = _input.ReadString ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		public override void Write(ProtoOutput _output) {
			_output.Write(1, service);
			_output.Write(2, tokenid);
			_output.Write(3, version);
			_output.Write(4, supportsCompression ? 1 : 0);
			_output.Write(5, (int)platform);
			_output.Write(6, authentication);
			_output.Write(7, clide);
		}
	}

	public class ServerClientMessageHeader : ProtoItem {
		public string tokenid;
		/// <summary>
		/// OK, or Timeout where the network gave up waiting for the reply.
		/// </summary>
		public ResponseStatus status;
		public string version;
		public ServerClientMessageHeader(RakshaRoot root) : base(root) { }
		public ServerClientMessageHeader() { }
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.tokenid = _input.ReadString ();
					break;
				case 2:
					this.status = (ResponseStatus)_input.ReadInt ();
					break;
				case 3:
					this.version = _input.ReadString ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		public override void Write(ProtoOutput _output) {
			_output.Write(1, tokenid);
			_output.Write(2, (int)status);
			_output.Write(3, version);
		}
	}
}
