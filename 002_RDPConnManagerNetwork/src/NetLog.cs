/*
 * Appends timestamped lines (local time) to service.log in the configuration directory. One lock
 * serializes writes within the process, and a line is dropped when the file cannot be written.
 */
namespace RDPConnManager.Network
{
    /// <summary>Dziennik usługi sieciowej.</summary>
    internal static class NetLog
    {
        private static readonly object Sync = new();

        public static string FilePath => System.IO.Path.Combine(NetConfig.Directory, "service.log");

        /// <summary>Appends one timestamped line; a log that cannot be written is skipped.</summary>
        public static void Write(string message)
        {
            lock (Sync)
            {
                try
                {
                    // The directory is created on every write, so logging works before any
                    // configuration has been saved; exception types other than the two caught here
                    // still propagate.
                    System.IO.Directory.CreateDirectory(NetConfig.Directory);
                    System.IO.File.AppendAllText(FilePath,
                        $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{System.Environment.NewLine}");
                }
                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
            }
        }
    }
}
