/*
 * Outgoing batch message: a batch id, client version, timestamp, an encoded batch header, the
 * requests and an authentication ticket, each stored under a fixed numeric key.
 */
using System.ComponentModel;
using raksha;

namespace com.torvinex.rpc {
	public class BatchRequest : ProtoItem {
		public int id;
		[DefaultValue(0L)]
		public long timestamp;
		[DefaultValue(null)]
		public byte[] batchHeader;
		[DefaultValue("")]
		public string clientVersion = string.Empty;
		public Request[] requests = new Request[0];
		[DefaultValue("")]
		public string authenticationTicket = string.Empty;
		public BatchRequest(RakshaRoot root) : base(root) { }
		public BatchRequest() { }
		/// <summary>
		/// Keys follow wire numbering rather than field order, so clientVersion is key 2 and
		/// timestamp key 3; unknown keys are skipped so newer fields do not break reading.
		/// </summary>
		protected override void ReadKey(int _key, ProtoInput _input) {
			switch(_key) {
				case 1:
					this.id = _input.ReadInt ();
					break;
				case 2:
					this.clientVersion = _input.ReadString ();
					break;
				case 3:
					this.timestamp = _input.ReadLong ();
					break;
				case 4:
					this.batchHeader = _input.ReadBytes ();
					break;
				case 5:
					this.requests = (Request[])_input.ReadObjects (typeof(Request));
					break;
				case 6:
					this.authenticationTicket = _input.ReadString ();
					break;
				default:
					_input.Skip();
					break;
			}
		}
		/// <summary>
		/// The id is always written, while empty strings, a zero timestamp and null arrays are left
		/// out and fall back to the declared defaults on reading.
		/// </summary>
		public override void Write(ProtoOutput _output) {
			_output.Write (1, id);
			if(!string.IsNullOrEmpty(clientVersion)) {
				_output.Write(2, clientVersion); 
			}
			if(timestamp != 0L) {
				_output.Write(3, timestamp); 
			}
			if(batchHeader!=null) {
				_output.Write(4, batchHeader); 
			}
			if(requests!=null) {
				_output.Write (5, this.requests);
			}
			if(!string.IsNullOrEmpty(authenticationTicket)) {
				_output.Write(6, authenticationTicket); 
			}
		}
	}
}
