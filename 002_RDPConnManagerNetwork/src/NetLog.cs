namespace RDPConnManager.Network
{
    /// <summary>Dziennik usługi sieciowej.</summary>
    internal static class NetLog
    {
        /// <summary>
        /// Lock object for serializing log writes.
        /// </summary>
        private static readonly object Sync = new();
    }
}
