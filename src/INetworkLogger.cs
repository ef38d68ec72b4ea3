using com.torvinex.rpc;
using raksha;

/// <summary>
/// This interface handles logging of network events and allows client code to
/// gather logs on traffic.
/// </summary>
public interface INetworkLogger
{
    /// <summary>
    /// Called when a new network command is about to be executed.
    /// </summary>
    /// <param name="service">Service that sent this message.</param>
    /// <param name="cmd">Network message that is being executed (by sending on service below).</param>
    /// <param name="req">RPC request portion of message.</param>
    /// <param name="header">RPC header portion of message.</param>
    /// <param name="body">RPC body portion of message.</param>
    void LogExecCmd(IRpcService service, IAuditCommand cmd, com.torvinex.rpc.Request req, ProtoItem header, ProtoItem body);

    /// <summary>
    /// Called before a new batch has been flushed.
    /// </summary>
    /// <param name="service">Service that sent this message.</param>
    /// <param name="header">Message header.</param>
    /// <param name="batch">Batch about to be ferried over the wire.</param>
    void LogFlushingBatch(IRpcService service, com.torvinex.network.proto.ClientServerMessageHeader header, BatchRequest batch);
}
