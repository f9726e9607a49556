using System.Diagnostics;

namespace DiscoveryTool
{
    internal static class Messages
    {
        public static void WriteDebugLine(string line)
        {
            // Debug.WriteLine runs only in builds that define DEBUG; in release builds the call
            // does nothing.
            Debug.WriteLine(line);
        }
    }
}
