/*
 * One answer inside a batch, matched to its request by id, with an optional encoded header, type
 * code, an optional error and an optional encoded body.
 */
using raksha;
using System.ComponentModel;

namespace com.torvinex.rpc {
	public class Response : ProtoItem {
		public int id;
		[DefaultValue(null)]
		public byte[] header;
		public int rpcType;
		[DefaultValue(null)]
		public RpcError error;
		[DefaultValue(null)]
		public byte[] body;
		public Response(RakshaRoot root) : base(root) { }
		public Response() { }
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
					this.error = (RpcError)_input.ReadObject (typeof(RpcError));
					break;
				case 5:
					this.body = _input.ReadBytes ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		/// <summary>
		/// Id and type are always written; a null header, error or body is left out, so a reader
		/// finds them null.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write (1, id);
			if(header!=null) {
				_output.Write(2, header); 
			}
			_output.Write(3, rpcType);
			if(error!=null) {
				_output.Write(4, error, true); 
			}
			if(body!=null) {
				_output.Write(5, body); 
			}
		}
	}
}
