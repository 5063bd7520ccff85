/*
 * Reports the folder an Explorer window shows, taken from the name of the first toolbar below the
 * window whose name starts with "Address: ". CheckForProcess limits it to explorer processes, and
 * GetDocumentInfo turns the path after the prefix into a Folder document named by the full path
 * and grouped by its last segment.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using UIAComWrapper;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// The folder a File Explorer window shows, read from the address bar of its window.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        private const string AddressPrefix = "Address: ";

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
        {
            var window = AutomationElement.FromHandle(application.WindowHandle);
            if (window == null)
                return null;

            var condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolBar);
            foreach (AutomationElement toolBar in window.FindAll(TreeScope.Descendants, condition))
            {
                var name = toolBar.Current.Name;
                if (!name.StartsWith(AddressPrefix, StringComparison.Ordinal))
                    continue;

                var folderPath = name.Substring(AddressPrefix.Length).Trim();
                // For "Address: C:\Work\Reports\" the path is "C:\Work\Reports\", trimming gives
                // "C:\Work\Reports" and the text after the last separator, "Reports", becomes the
                // group; "C:\" gives "C:", and text with no separator is kept whole because
                // LastIndexOfAny returns -1.
                var trimmed = folderPath.TrimEnd('\\', '/');
                return new DocumentInfo
                {
                    DocumentGroupName = trimmed.Substring(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1),
                    DocumentName = folderPath,
                    DocumentType = "Folder"
                };
            }

            return null;
        }
    }
}
