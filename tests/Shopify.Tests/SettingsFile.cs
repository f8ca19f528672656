using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shopify.Tests
{
    // Points the broker's settings store at a new file holding the given key=value lines.
    static class SettingsFile
    {
        public static string Write(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("BROKER_SETTINGS", path);
            return path;
        }
    }
}
