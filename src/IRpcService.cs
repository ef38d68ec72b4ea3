namespace com.torvinex.rpc
{
    /// <summary>
    /// Implement this interface in operational behaviors under services in the RPC hierarchy.
    /// </summary>
    public interface IRpcService
    {
        /// <summary>
        /// Link each service with the parent RpcServices.
        /// </summary>
        RpcServices Parent { get; set; }

        /// <summary>
        /// Executes on app resume.
        /// </summary>
        void OnResume();

        /// <summary>
        /// Executes on app pause.
        /// </summary>
        void OnPause();

        /// <summary>
        /// Executed before RPCs in current frame.
        /// </summary>
        void Update();
    }
}
