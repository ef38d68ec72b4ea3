using com.torvinex.network;
using com.torvinex.network.proto;
using raksha;
using System;
using System.Collections;

namespace com.torvinex.rpc
{
    /// <summary>
    /// Scheduling hint for flushing network messages.
    /// </summary>
    public enum FlushMode
    {
        /// <summary>
        /// Send ASAP.
        /// </summary>
        Immediate,

        /// <summary>
        /// Send at next frame.
        /// </summary>
        NextFrame,

        /// <summary>
        /// Seek a batch.
        /// </summary>
        Batched
    }

    /// <summary>
    /// RPC calls that can be audited.
    /// </summary>
    public interface IAuditCommand : INetworkCommand
    {
        /// <summary>
        /// A numerical constant that identifies this command.
        /// </summary>
        int RpcTypeCode { get; }

        /// <summary>
        /// Gets the RPC body.
        /// </summary>
        /// <returns>ProtoItem RPC body.</returns>
        ProtoItem GetRequestBody();
    };

    /// <summary>
    /// Interface for RPC calls. If you implement this, remember also to update RpcServices to handle calls.
    /// </summary>
    public interface IRpcCommand : IAuditCommand
    {
        /// <summary>
        /// Called by the RPC service if the server responds with an error.
        /// </summary>
        /// <param name="error">Error message from server.</param>
        /// <returns>TRUE if RpcServices layer is to itself handle this as an unhandled error.</returns>
        bool ReceivedError(RpcError error);

        /// <summary>
        /// Called by the RPC service to hand a generic byte array as response. To your custom method,
        /// pass the desired aggregates for you ProtoOutput.ReadFromBuffer(), but do not call that method here.
        /// This method is intended to be implemented, but also decorated to filter things like security messages
        /// to behaviors or other specific handling mechanisms.
        /// </summary>
        /// <param name="bytes">Payload to pass to RpcCommand implementor.</param>
        void ReceivedResponseBody(byte[] bytes);

        /// <summary>
        /// If you have special multicall code, make sure your IRpcCommand implementation has a method
        /// to return a coroutine execution block with this signature. Mulitcall code can reflect on this
        /// method and take appropriate action.
        /// </summary>
        /// <param name="executeMethod">To issue new RPCs, you must call the execAction within your code block.</param>
        IEnumerator CoroutineExecution(Action<IRpcCommand> executeMethod);

        /// <summary>
        /// Scheduling hint regarding flushing of messages.
        /// </summary>
        FlushMode FlushMode { get; }
    };
}
