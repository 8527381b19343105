namespace SkySwitchPro.MountProtocol
{
    /// <summary>
    /// A mount command failed: no connection, a timeout, a transport error or a malformed reply.
    /// </summary>
    public sealed class TenMicronProtocolException : Exception
    {
        public TenMicronProtocolException(string message) : base(message) { }
        public TenMicronProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }
}
