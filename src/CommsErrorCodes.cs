namespace com.torvinex.rpc
{
    /// <summary>
    /// UNITY_ERROR marks local runtime failures; NetworkError is the reserved platform and network
    /// code.
    /// </summary>
    public static class CommsErrorCodes
    {
        /// <summary>
        /// Runtime errors.
        /// </summary>
        public const int UNITY_ERROR = -1;

        /// <summary>
        /// Reserved for platform and network issues.
        /// </summary>
        public const int NetworkError = 21000;
    }
}
