/*
 * One request inside a batch: its id, an optional encoded header, the RPC type code and the
 * encoded body, under keys 1 to 4.
 */
using System.ComponentModel;
using raksha;

namespace com.torvinex.rpc {
	public class Request : ProtoItem {
		public int id;
		[DefaultValue(null)]
		public byte[] header;
		public int rpcType;
		public byte[] body;
		public Request(RakshaRoot root) : base(root) { }
		public Request() { }
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.id = _input.ReadInt ();
					break;
				case 2:
					this.header = _input.ReadBytes ();
					break;
				case 3:
					this.rpcType = _input.ReadInt ();
					break;
				case 4:
					this.body = _input.ReadBytes ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		/// <summary>
		/// Id, type and body are always written; only a null header is omitted.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write (1, id);
			if(header!=null) {
				_output.Write(2, header); 
			}
			_output.Write(3, rpcType);
			_output.Write(4, body);
		}
	}
}
