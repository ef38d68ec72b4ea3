using com.torvinex.network;
using com.torvinex.network.proto;

namespace com.torvinex.rpc
{
    /// <summary>
    /// Inject a global handler for RPC messages
    /// </summary>
    public interface IRpcServicesHandler
    {
        /// <summary>
        /// Generally, 255 chars.
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// Raised when the connection is complete.
        /// </summary>
        void OnNetworkConnected();

        /// <summary>
        /// Raised when the connection is lost.
        /// </summary>
        void OnNetworkDisconnected();

        /// <summary>
        /// Hook to manipulate client headers before they get sent across to the server.
        /// </summary>
        /// <param name="header">Generic header to build upon.</param>
        void PopulateClientServerHeader(ClientServerMessageHeader header);

        /// <summary>
        /// A chance to inspect the headers going across the wires.
        /// </summary>
        /// <param name="header">Generic header to build upon.</param>
        /// <returns>If false, the header is dropped.</returns>
        bool ReceiveServerClientHeader(ServerClientMessageHeader header);

        /// <summary>
        /// RpcError with code -1 is rerved for Unity runtime errors.
        /// </summary>
        void ReceivedUnhandledError(RpcError error);

        /// <summary>
        /// An error has been encountered that is generally not valid for continuing in-app experience.
        /// </summary>
        void OnNetworkError(NetworkErrorType error);
    }
}
