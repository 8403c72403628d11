/*
 * Watches one file path on disk and raises Changed when that file is changed, created, deleted or
 * renamed, or when its containing directory is renamed so that the file appears at or leaves the
 * watched location. Start builds two FileSystemWatcher instances rooted at the grandparent
 * directory: one filtered by file name across subdirectories, and one reporting every rename. Stop
 * tears both down, and a shared lock serializes Start, Stop and the file-change handler.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
  public class CustomTitleFileWatcher
  {
    private readonly object _syncObject = new object();
    private FileSystemWatcher _fileWatcher, _directoryWatcher;

    /// <summary>
    /// This event gets fired when the watched file gets changed on disk.
    /// </summary>
    public event EventHandler Changed = (sender, args) => { };

    private readonly string _path;
    private readonly string _fileName;
    private readonly string _directory;
    private readonly string _parentDirectory;

    public CustomTitleFileWatcher(string path)
    {
      _path = path;
      _fileName = Path.GetFileName(path);
      _directory = Path.GetDirectoryName(path);
      // Both watchers are rooted one level above the file's folder, so a rename of that folder is
      // still seen; for C:\a\b\t.txt this is C:\a.
      _parentDirectory = Path.GetDirectoryName(_directory);
    }

    public void Start()
    {
      lock (_syncObject)
      {
        try
        {
          // Restarting disposes any previous watchers first; the lock is reentrant, so calling
          // Stop while holding it does not block.
          Stop();

          _fileWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
          _fileWatcher.Changed += OnChanged;
          _fileWatcher.Created += OnChanged;
          _fileWatcher.Deleted += OnChanged;
          _fileWatcher.Renamed += OnChanged;
          _fileWatcher.IncludeSubdirectories = true;
          _fileWatcher.EnableRaisingEvents = true;

          _directoryWatcher = new FileSystemWatcher(_parentDirectory);
          _directoryWatcher.Renamed += OnDirectoryRenamed;
          _directoryWatcher.IncludeSubdirectories = true;
          _directoryWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
        }
      }
    }

    public void Stop()
    {
      lock (_syncObject)
      {
        if (_fileWatcher != null)
        {
          _fileWatcher.EnableRaisingEvents = false;
          _fileWatcher.Changed -= OnChanged;
          _fileWatcher.Created -= OnChanged;
          _fileWatcher.Deleted -= OnChanged;
          _fileWatcher.Renamed -= OnChanged;
          _fileWatcher.Dispose();
          _fileWatcher = null;
        }

        if (_directoryWatcher != null)
        {
          _directoryWatcher.EnableRaisingEvents = false;
          _directoryWatcher.Renamed -= OnDirectoryRenamed;
          _directoryWatcher.Dispose();
          _directoryWatcher = null;
        }
      }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
      lock (_syncObject)
      {
        // The name filter combined with IncludeSubdirectories also matches same-named files in
        // other folders, so only events whose full path equals the watched path, ignoring case,
        // are passed on.
        if (_fileWatcher != null && String.Compare(e.FullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0)
          OnChangedInternal();
      }
    }

    private void OnDirectoryRenamed(object sender, RenamedEventArgs e)
    {
      bool fileRenamed = String.Compare(e.OldFullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                         File.Exists(Path.Combine(e.FullPath, _fileName));

      bool fileWasMovedHere = String.Compare(e.FullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                              File.Exists(Path.Combine(e.FullPath, _fileName));

      // Covers a rename of the watched file itself, which the unfiltered directory watcher also
      // reports.
      bool fileWasMovedAway = String.Compare(e.OldFullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0;

      if (fileRenamed || fileWasMovedHere || fileWasMovedAway)
        OnChangedInternal();
    }

    private void OnChangedInternal()
    {
      Changed(this, EventArgs.Empty);
    }
  }
}
