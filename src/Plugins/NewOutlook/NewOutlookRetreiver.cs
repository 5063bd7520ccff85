using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using UIAComWrapper;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared;

namespace Plugins.NewOutlook;

public class NewOutlookRetreiver : DocumentRetreiverBase
{
    private const string RootPrefix = "MSG_";
    private const string SubjectSuffix = "_SUBJECT";
    private const string FromSuffix = "_FROM";
    private static readonly char[] AddressSeparators = ['"', '<'];

    private readonly LruCache<nint, AutomationElement> _windowCache = new(
        timeout: TimeSpan.FromMinutes(5));

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "olk", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            return GetDocumentInfoInternal(application.WindowHandle);
        }
        catch (ElementNotAvailableException)
        {
            _windowCache.Remove(application.WindowHandle);
            return GetDocumentInfoInternal(application.WindowHandle);
        }
    }

    private DocumentInfo? GetDocumentInfoInternal(nint windowHandle)
    {
        var window = GetMainWindow(windowHandle);
        if (window == null)
            return null;

        string? subject = null;
        string? rootId = null;
        Dictionary<string, string> emails = new();

        foreach (AutomationElement current in GetEditElements(window))
        {
            var item = current.Cached;
            var automationId = item.AutomationId;

            if (string.IsNullOrEmpty(automationId))
                continue;

            if (automationId.StartsWith(RootPrefix, StringComparison.Ordinal))
            {
                if (automationId.EndsWith(SubjectSuffix, StringComparison.Ordinal))
                {
                    if (item.ControlType == ControlType.Edit)
                        return SubjectDoc(current);

                    if (subject == null)
                    {
                        subject = item.Name;
                        rootId = automationId.Substring(RootPrefix.Length,
                            automationId.Length - SubjectSuffix.Length - RootPrefix.Length);
                    }
                }
                else if (automationId.EndsWith(FromSuffix, StringComparison.Ordinal))
                {
                    var fromRootId = automationId.Substring(RootPrefix.Length, automationId.Length - FromSuffix.Length - RootPrefix.Length);
                    emails.TryAdd(fromRootId, ExtractEmail(current.Cached.Name));
                }
            }

            // Short-circuit once both are found
            if (rootId != null && emails.ContainsKey(rootId))
                break;
        }

        if (subject == null)
            return null;

        var email = rootId != null ? emails.GetValueOrDefault(rootId) : null;

        var name = email != null
            ? string.Concat(Translation.Current["Subject_Recipients"], ":", email, " - ",
                Translation.Current["Subject"], ":", subject)
            : string.Concat(Translation.Current["Subject"], ":", subject);

        return new DocumentInfo
        {
            DocumentGroupName = Translation.Current["Message"],
            DocumentName = name,
            DocumentType = "Microsoft Outlook 2024"
        };

        DocumentInfo SubjectDoc(AutomationElement e) // when we find the subject in "edit mode", it means we are composing a message
        {
            var value = e.GetCachedPropertyValue(ValuePattern.ValueProperty) as string;
            return new DocumentInfo
            {
                DocumentGroupName = Translation.Current["New_Message_Composition"],
                DocumentName = Translation.Current["Subject"] + ":" + value,
                DocumentType = "Microsoft Outlook (New) - Composing a new message"
            };
        }
    }

    private static AutomationElementCollection GetEditElements(AutomationElement window)
    {
        var cacheRequest = new CacheRequest
        {
            AutomationElementMode = AutomationElementMode.None,
        };
        cacheRequest.Add(AutomationElement.ControlTypeProperty);
        cacheRequest.Add(AutomationElement.AutomationIdProperty);
        cacheRequest.Add(AutomationElement.NameProperty);
        cacheRequest.Add(ValuePattern.ValueProperty);

        using var ignore = cacheRequest.Activate();

        var compositeCondition = new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)
        );

        return window.FindAll(TreeScope.Descendants, compositeCondition);
    }

    private AutomationElement? GetMainWindow(nint handle)
    {
        if (_windowCache.TryGetValue(handle, out var window))
            return window;
        var currentWindow = AutomationElement.FromHandle(handle);
        if (currentWindow == null)
            return null;

        var condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document);
        var document = currentWindow.FindFirst(TreeScope.Descendants, condition);

        if (document != null)
            _windowCache[handle] = document;
        return document;
    }

    private static string? ExtractEmail(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var index = name.IndexOfAny(AddressSeparators);
        var result = index >= 0 ? name[(index + 1)..].TrimStart().TrimEnd('>', '"', ' ') : name;
        return result.Length <= 0 ? null : result;
    }
}
