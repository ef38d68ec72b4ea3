/*
 * Extends the audit command with a typed response and completion tracking. The service sends the
 * body and later passes back the response bytes or an error. HasReceived reads the shared network
 * call's status, so the coroutine wrapper can wait until the batch holding this command has been
 * answered.
 */
using System.Collections;
using System;

namespace com.torvinex.rpc
{
    using raksha;
    using network;

    
    public abstract class AbstractRpcCommand<ReqType,RespType> : AbstractAuditCommand<ReqType>, IRpcCommand 
        where ReqType : ProtoItem, new ()
        where RespType : ProtoItem
    {
        protected RespType Response {
            get;
            private set;
        }

        public bool HasReceived {
            get {
                return CallStatus != null && CallStatus.Status == NetworkCallStatus.ResponseReceived;
            }
        }

        
        public override void HandleMocked ()
        {
            throw new NotImplementedException(this.GetType().FullName + ".HandleMocked()");
        }

        /// <summary>
        /// Returns false once the error is passed to the parent handler, and the service then stops
        /// processing the rest of that batch; with no registered parent it throws instead.
        /// </summary>
        public virtual bool ReceivedError(RpcError error) {
            if(Service != null && Service.Parent != null) {
                Service.Parent.Handler.ReceivedUnhandledError(error);
            } else {
                throw new Exception("RPC ERROR: "+error.code+": "+error.message);
            }
            return false;
        }

        /// <summary>
        /// Null bytes keep the earlier Response, which is null for a fresh command, and
        /// HandleResponse still runs.
        /// </summary>
        public void ReceivedResponseBody(byte[] bytes) {
            if(bytes != null) {
                Response = ProtoInput.FromBytes<RespType>(bytes);
            }
            HandleResponse(Response);
        }

        /// <summary>
        /// Runs the passed execute delegate once, then yields one frame at a time until the call
        /// status reports ResponseReceived.
        /// </summary>
        public virtual IEnumerator CoroutineExecution(Action<IRpcCommand> executeMethod) {
            executeMethod(this);
            while(!HasReceived) {
                yield return null;
            }
        }

        public virtual FlushMode FlushMode {get{return FlushMode.Immediate;}}

        protected abstract void HandleResponse(RespType response);
    }

}
