using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
  /// <summary>
  /// Finds the full path of a recently used file by its name in the automatic-destination jump
  /// lists of the user's Recent folder (%APPDATA%\Microsoft\Windows\Recent). Each jump list is kept
  /// until its file changes. Answers nothing while switched off.
  /// </summary>
  public class JumpListRecentFileRetriever
  {
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new();
    private volatile bool _isEnabled;

    public void SetIsEnabled(bool isEnabled)
    {
      _isEnabled = isEnabled;
    }

    /// <summary>The newest jump-list entry whose file name is the one asked, or null.</summary>
    public string GetFullPath(string fileName)
    {
      if (!_isEnabled)
        return null;

      var folder = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? "", "Microsoft", "Windows", "Recent", "AutomaticDestinations");
      if (!Directory.Exists(folder))
        return null;

      lock (_jumpLists)
      {
        var files = Directory.GetFiles(folder, "*.automaticDestinations-ms");
        foreach (var file in files)
        {
          var timestamp = File.GetLastWriteTimeUtc(file);
          if (!_jumpLists.TryGetValue(file, out var known) || known.Timestamp != timestamp)
            _jumpLists[file] = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), timestamp);
        }
        foreach (var removed in _jumpLists.Keys.Except(files).ToList())
          _jumpLists.Remove(removed);

        return _jumpLists.Values.SelectMany(j => j.AutomaticDestination.Entries)
          .Where(e => string.Equals(Path.GetFileName(e.Path), fileName, StringComparison.OrdinalIgnoreCase))
          .OrderByDescending(e => e.LastUsed)
          .FirstOrDefault()?.Path;
      }
    }
  }
}
