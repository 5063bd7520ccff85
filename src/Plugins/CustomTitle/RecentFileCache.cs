using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
  /// <summary>
  /// Keeps the document found for the last window asked about, so that the rules and the jump lists are not
  /// searched again while that window stays the same, and counts how often the jump list lookup for it failed.
  /// </summary>
  public class RecentFileCache
  {
    private const int MaxJumpListFileRetries = 3;

    private (nint windowHandle, int? processId, string windowTitle) key;
    private DocumentInfo document;
    private int jumpListFileRetries;

    /// <summary>
    /// Returns the document cached for this window, or clears the cache when it was for another window.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
      var applicationKey = KeyOf(application);
      if (applicationKey == key)
        return document;

      key = applicationKey;
      document = null;
      jumpListFileRetries = 0;
      return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
      GetOrClearFromCache(application);
      document = documentInfo;
    }

    /// <summary>
    /// Whether the jump list lookup for the cached window has failed too often; with includePing, this call counts as one more failure.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool includePing)
    {
      if (includePing)
        jumpListFileRetries++;

      return jumpListFileRetries >= MaxJumpListFileRetries;
    }

    private static (nint, int?, string) KeyOf(ApplicationInfo application) =>
      (application.WindowHandle, application.ProcessId, application.WindowTitle);
  }
}
