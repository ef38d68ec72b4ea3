/*
 * Incoming batch reply: the batch id, an optional server time, an optional batch-level error, an
 * encoded batch header and the per-request responses, read and written under fixed keys.
 */
using raksha;
using System.ComponentModel;

namespace com.torvinex.rpc {
	public class BatchResponse : ProtoItem {
		public int id;
		[DefaultValue(0L)]
		public long serverTime;
		[DefaultValue(null)]
		public RpcError error;
		[DefaultValue(null)]
		public byte[] batchHeader;
		/// <summary>
		/// Starts empty so a reply without key 5 can still be iterated without a null check.
		/// </summary>
		public Response[] responses = new Response[0];
		public BatchResponse(RakshaRoot root) : base(root) { }
		public BatchResponse() { }
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.id = _input.ReadInt ();
					break;
				case 2:
					this.serverTime = _input.ReadLong ();
					break;
				case 3:
					this.error = (RpcError)_input.ReadObject (typeof(RpcError));
					break;
				case 4:
					this.batchHeader = _input.ReadBytes ();
					break;
				case 5:
					this.responses = (Response[])_input.ReadObjects (typeof(Response));
					break;
				default:
					_input.Skip();
					break;
			}
		}
		/// <summary>
		/// The id is always written; a zero serverTime and null error, header or responses are
		/// omitted.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write (1, id);
			if(serverTime != 0L) {
				_output.Write(2, serverTime); 
			}
			if(error!=null) {
				_output.Write(3, error, true); 
			}
			if(batchHeader!=null) {
				_output.Write(4, batchHeader); 
			}
			if(responses!=null) {
				_output.Write (5, this.responses);
			}
		}
	}
}
