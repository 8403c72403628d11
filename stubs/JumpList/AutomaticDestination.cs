// Stand-in for the JumpList package (not served by the registry), with only what the custom-title
// part calls. A real automatic-destinations jump list is an OLE compound file that no served package
// reads; this stand-in reads the same entries from a plain file instead: one entry a line, its full
// path, a tab, and its last use as an ISO 8601 time.
using System.Globalization;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        private AutomaticDestination(List<DestListEntry> entries) => Entries = entries;

        /// <summary>The recently used files of one program's jump list.</summary>
        public List<DestListEntry> Entries { get; }

        public static AutomaticDestination Load(string path) =>
            new(File.ReadLines(path).Where(line => line.Length > 0).Select(line => line.Split('\t'))
                .Select(fields => new DestListEntry(fields[0], DateTimeOffset.Parse(fields[1], CultureInfo.InvariantCulture))).ToList());
    }

    public record DestListEntry(string Path, DateTimeOffset LastUsed);
}
