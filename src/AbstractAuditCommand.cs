/*
 * Base for commands that build a typed request body: GetRequestBody creates a fresh ReqType, lets
 * the subclass fill it through PopulateRequest, and returns it for the service to serialise.
 */
using raksha;

namespace com.torvinex.rpc
{
	public abstract class AbstractAuditCommand<ReqType> : IAuditCommand where ReqType : ProtoItem, new()
	{
		public abstract int RpcTypeCode { get; }
		public IRpcService Service { get; set; }
		public com.torvinex.network.INetworkCall CallStatus { get; set; }
		public virtual float CustomTimeoutSeconds{get{return 0;}}

		public virtual ProtoItem GetRequestBody()
		{
			var request = new ReqType();
			this.PopulateRequest(request);
			return request;
		}

		public virtual void HandleMocked(){}
		protected abstract void PopulateRequest(ReqType request);
	}
}
