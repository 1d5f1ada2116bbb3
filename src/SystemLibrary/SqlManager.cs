using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;

namespace QWPlatform.SystemLibrary.Trace
{
    /// <summary>
    /// Times each SQL command: Add before it runs, Update after, which traces the SQL with its
    /// elapsed time.
    /// </summary>
    public static class SqlManager
    {
        /// <summary>Command timeout in seconds, as SqlCommand's default.</summary>
        public static int ExeCommandTimeout { get; set; } = 30;

        private static readonly ConcurrentDictionary<string, string> running = new ConcurrentDictionary<string, string>();

        public static Stopwatch Add(string cmdText, CommandType cmdType, IDataParameter[] parameters, ref string guid)
        {
            guid = Guid.NewGuid().ToString();
            running[guid] = cmdType + ": " + cmdText;
            return Stopwatch.StartNew();
        }

        public static void Update(string guid, Stopwatch watch)
        {
            watch.Stop();
            if (running.TryRemove(guid, out string command))
            {
                global::System.Diagnostics.Trace.WriteLine(watch.ElapsedMilliseconds + " ms " + command, "SQL");
            }
        }
    }
}
