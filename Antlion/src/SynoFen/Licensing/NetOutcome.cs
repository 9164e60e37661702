namespace SynoFen.Licensing
{
    /// <summary>
    /// What refused a network request.
    /// </summary>
    internal enum NetOutcome
    {
        /// <summary>
        /// Ok is the only value meaning the request went through.
        /// </summary>
        Ok, Denied, ConfigError,
        CfBlocked, ProxyAuth,
        Dns, Tcp, Timeout, Ssl, HttpError
    }
}
