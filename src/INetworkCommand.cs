namespace com.torvinex.rpc
{
    /// <summary>
    /// Base interface for network commands.
    /// </summary>
    public interface INetworkCommand
    {
        /// <summary>
        /// Service that executes this command.
        /// </summary>
        IRpcService Service { get; set; }

        /// <summary>
        /// Status of the underlying network call.
        /// </summary>
        com.torvinex.network.INetworkCall CallStatus { get; set; }

        /// <summary>
        /// Timeout specific to this command, in seconds.
        /// </summary>
        float CustomTimeoutSeconds { get; }

        /// <summary>
        /// Called when this command is handled by a mock.
        /// </summary>
        void HandleMocked();
    }
}
