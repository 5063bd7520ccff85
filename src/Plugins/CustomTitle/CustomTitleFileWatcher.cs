namespace Plugins.CustomTitle
{
  using System;
  using System.IO;
  using Finkit.ManicTime.Shared.Logging;

  /// <summary>
  /// Provide the ability to watch for changes to custom title files
  /// </summary>
  public class CustomTitleFileWatcher
  {
    /// <summary>
    /// The monitor object
    /// </summary>
    private readonly object monitor;

    /// <summary>
    /// The file system watcher object
    /// </summary>
    private FileSystemWatcher fileSystemWatcher;

    /// <summary>
    /// The path watcher
    /// </summary>
    private FileSystemWatcher pathWatcher;

    /// <summary>
    /// The full path of the file to watch
    /// </summary>
    private readonly string filePath;

    /// <summary>
    /// The filter - in our case - the file name
    /// </summary>
    private readonly string filter;

    /// <summary>
    /// The directory path of the file
    /// </summary>
    private readonly string directoryPath;

    /// <summary>
    /// The grandparent directory
    /// </summary>
    private readonly string grandparentDirectoryPath;

    /// <summary>
    /// Initializes a new instance of the <see cref="CustomTitleFileWatcher" /> class.
    /// </summary>
    /// <param name="path">The full path of the file to watch</param>
    public CustomTitleFileWatcher(string path)
    {
      this.monitor = new object();
      this.filePath = path;
      this.filter = System.IO.Path.GetFileName(path);
      this.directoryPath = System.IO.Path.GetDirectoryName(path);
      this.grandparentDirectoryPath = System.IO.Path.GetDirectoryName(this.directoryPath);
    }

    /// <summary>
    /// Occurs when the title file changes
    /// </summary>
    public event EventHandler Changed = delegate { };

    /// <summary>
    /// Start watching
    /// </summary>
    public void Start()
    {
      lock (this.monitor)
      {
        try
        {
          this.Stop();

          var directory = System.IO.Path.GetDirectoryName(this.filePath);
          var parentDirectory = System.IO.Path.GetDirectoryName(directory);

          this.fileSystemWatcher = new FileSystemWatcher(directory, this.filter);
          this.pathWatcher = new FileSystemWatcher(parentDirectory);

          this.fileSystemWatcher.Changed += this.OnChanged;
          this.fileSystemWatcher.Created += this.OnChanged;
          this.fileSystemWatcher.Deleted += this.OnChanged;
          this.fileSystemWatcher.Renamed += this.OnChanged;
          this.fileSystemWatcher.IncludeSubdirectories = false;
          this.fileSystemWatcher.EnableRaisingEvents = true;

          this.pathWatcher.Renamed += this.OnTopLevelRenamed;
          this.pathWatcher.IncludeSubdirectories = false;
          this.pathWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
          // Log the error so that it is not lost
          ApplicationLog.WriteError(ex);
        }
      }
    }

    /// <summary>
    /// Stop watching
    /// </summary>
    public void Stop()
    {
      lock (this.monitor)
      {
        if (this.fileSystemWatcher != null)
        {
          this.fileSystemWatcher.EnableRaisingEvents = false;
          this.fileSystemWatcher.Dispose();

          this.fileSystemWatcher.Changed -= this.OnChanged;
          this.fileSystemWatcher.Created -= this.OnChanged;
          this.fileSystemWatcher.Deleted -= this.OnChanged;
          this.fileSystemWatcher.Renamed -= this.OnChanged;
          this.fileSystemWatcher = null;
        }

        if (this.pathWatcher != null)
        {
          this.pathWatcher.EnableRaisingEvents = false;
          this.pathWatcher.Dispose();

          this.pathWatcher.Renamed -= this.OnTopLevelRenamed;
          this.pathWatcher = null;
        }
      }
    }

    /// <summary>
    /// This occurs when the file has changed, but we consider changed as any action
    /// that means the file could be the one we now want to watch
    /// </summary>
    /// <param name="sender">The sender of the event</param>
    /// <param name="e">The event args</param>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
      lock (this.monitor)
      {
        if (this.fileSystemWatcher != null)
        {
          if (string.Compare(e.FullPath, this.filePath, StringComparison.InvariantCultureIgnoreCase) == 0)
          {
            this.HandleChange();
          }
        }
      }
    }

    /// <summary>
    /// Handle the directory that holds the file being renamed
    /// </summary>
    /// <param name="sender">The sender of the event</param>
    /// <param name="fileSystemEventArgs">The event args</param>
    private void OnTopLevelRenamed(object sender, RenamedEventArgs fileSystemEventArgs)
    {
      if (string.Compare(fileSystemEventArgs.OldFullPath, this.directoryPath, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(fileSystemEventArgs.FullPath, this.filter))
        || string.Compare(fileSystemEventArgs.FullPath, this.directoryPath, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(fileSystemEventArgs.FullPath, this.filter))
        || string.Compare(fileSystemEventArgs.OldFullPath, this.filePath, StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        this.HandleChange();
      }
    }

    /// <summary>
    /// Handle a change to the file or directory that contains the file being watched
    /// </summary>
    private void HandleChange()
    {
      this.Changed(this, EventArgs.Empty);
    }
  }
}
