using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
  /// <summary>
  /// Names the document in the active window by the rules of the local rules file: the first rule
  /// for the window's process whose title pattern matches gives the document's name from its
  /// "document" group. The rules are read again whenever the file changes on disk.
  /// </summary>
  public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
  {
    private readonly string _contentDir;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly CustomTitleFileWatcher _fileWatcher;
    private Rule[] _rules = [];

    public CustomTitleRetreiver(string assemblyDir, string contentDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
      _contentDir = contentDir;
      _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
      ReadRules();
      // The plugin writes the default file after this object exists, so the watcher is how the
      // first rules arrive on a new installation.
      _fileWatcher = new CustomTitleFileWatcher(GetLocalRulesFilePath());
      _fileWatcher.Changed += (sender, args) => ReadRules();
      _fileWatcher.Start();
    }

    public string GetLocalRulesFilePath() => Path.Combine(_contentDir, "LocalRules.json");

    /// <summary>
    /// The document's name, or the full path of the recent file of that name when jump-list
    /// integration is on; null when no rule for the process matches the title.
    /// </summary>
    public string GetDocument(string processName, string windowTitle)
    {
      foreach (var rule in _rules.Where(r => string.Equals(r.Process, processName, StringComparison.OrdinalIgnoreCase)))
      {
        var match = rule.Title.Match(windowTitle);
        if (!match.Success)
          continue;

        var name = match.Groups["document"].Value;
        var isFileName = Path.HasExtension(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        return (isFileName ? _jumpListRecentFileRetriever.GetFullPath(name) : null) ?? name;
      }
      return null;
    }

    private void ReadRules()
    {
      var path = GetLocalRulesFilePath();
      if (!File.Exists(path))
        return;

      // A file that cannot be read or parsed is logged, and the rules in force stay.
      try
      {
        var rules = JsonSerializer.Deserialize<RuleJson[]>(File.ReadAllText(path));
        _rules = rules.Select(r => new Rule(r.process, new Regex(r.title))).ToArray();
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
      }
    }

    public void Dispose()
    {
      _fileWatcher.Stop();
    }

    private record RuleJson(string process, string title);

    private record Rule(string Process, Regex Title);
  }
}
