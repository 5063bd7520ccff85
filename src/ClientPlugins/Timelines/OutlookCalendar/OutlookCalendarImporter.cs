/*
 * Talks to Outlook entirely through late-bound COM calls to turn appointments in a date range into
 * activities, and separately lists every calendar folder for selection. GetEvents first turns
 * Outlook categories into groups. It then walks each requested calendar, filters appointments to
 * the range, clips them, and assigns each one to a category group or a per-subject group,
 * releasing each COM object after use. GetAllCalendarFolders walks the folder tree recursively
 * through IterateFolderStructure. All member access goes through InvokeComMember, so no Outlook
 * interop types are referenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per appointment that is kept. getNewGroup and getNewActivity supply
        /// fresh instances, so the caller decides the concrete types. useCategories selects
        /// grouping by category instead of by subject.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally can release whichever Outlook instance was
            // obtained, even when a later call throws.
            object outlook = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaches to an Outlook that is already running. If this fails with a
                        // COMException, the outer catch creates a new instance from the ProgID
                        // instead.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        // Only the COM-class retrieval failure is retried, and only once; any
                        // other missing-file error propagates. A COMException from the retry still
                        // reaches the outer catch and its fallback.
                        if (!e.Message.Contains("Retrieving the COM class")) throw;
                        ApplicationLog.WriteError(e);

                        //workaround for workstations with older outlook configuration (first execution fails)
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);
                    var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                    outlook = Activator.CreateInstance(outlookType);
                }
                var session = InvokeComMember(outlook, Strings.GetString(16737), BindingFlags.GetProperty);
                var calendarActivities = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                // The MAPI namespace supplies the categories and the default calendar folder.
                // Folders chosen by ID are opened through the session object obtained above.
                var ns = InvokeComMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                //this fails if there are no categories defined
                try
                {
                    var items = (System.Collections.IEnumerable)InvokeComMember(ns, "Categories", BindingFlags.GetProperty);
                    foreach (var category in items)
                    {
                        // Each category becomes a group keyed by its name in DisplayKey and
                        // SourceId, so GetGroup can later find it from the category name on an
                        // appointment.
                        var group = getNewGroup();
                        group.DisplayName = category.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, category, new object[] { }).ToString();
                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, category, new object[] { }));
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(items);
                }
                catch (COMException) {}

                var dateFormat = Strings.GetString(16771);
                // Keeps only appointments that overlap the range, meaning they start before to and
                // end after from. With from 09:00 and to 17:00, a meeting from 08:00 to 10:00
                // passes and is later clipped to 09:00–10:00, while one ending exactly at 09:00 is
                // excluded.
                var filter = "[MessageClass] = \"IPM.Appointment\" And [Start] < \"" + to.ToString(dateFormat) + "\" And [End] > \"" + from.ToString(dateFormat) + "\"";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar without an ID means the user's default calendar; otherwise the
                    // stored ID opens that specific folder.
                    object calendar = outlookCalendar.OutlookCalendarId == null
                        ? InvokeComMember(ns, "GetDefaultFolder", BindingFlags.InvokeMethod, 9) //olFolderCalendar - 9
                        : InvokeComMember(session, "GetFolderFromId", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    object calendarItems = InvokeComMember(calendar, "Items", BindingFlags.InvokeMethod, null);
                    // Each calendar's own group becomes the default, so appointments without a
                    // matching category land under the calendar they came from.
                    var source = getNewGroup();
                    source.Color = outlookCalendar.Color;
                    source.DisplayName = outlookCalendar.Name;
                    source.DisplayKey = source.DisplayName;
                    source.SourceId = outlookCalendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(source);
                    // Sorting by start time before turning on IncludeRecurrences lets Outlook
                    // expand recurring appointments into individual occurrences. The filter is
                    // applied only after both settings are in place.
                    InvokeComMember(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeComMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = InvokeComMember(calendarItems, Strings.GetString(16974), BindingFlags.InvokeMethod, filter);

                    // Created afresh for each calendar, so subject groups are never shared between
                    // calendars. The keys are lower-cased subjects.
                    var subjectGroups = new Dictionary<string, Group>();
                    object appointment = InvokeComMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod, null);

                    // Walks the items with GetFirst and GetNext until Outlook returns null. Each
                    // item is released before the next one is fetched, so COM references do not
                    // pile up.
                    while (appointment != null)
                    {
                        var startTime = (DateTime)appointment.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });
                        var endTime = (DateTime)appointment.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });
                        var allDayEvent = (bool)appointment.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });
                        // An all-day event is kept only when its start, passed through
                        // FromUnshiftedDateTime, is no later than from.AsStartDate(dayStartShift).
                        // A timed event is rechecked against the range and dropped when its length
                        // is zero or negative, so a 10:00–10:00 appointment is skipped.
                        if (allDayEvent
                            ? DateTimeHelper.FromUnshiftedDateTime(startTime) > from.AsStartDate(dayStartShift)
                            : (startTime > to || endTime < from || startTime >= endTime))
                        {
                            Marshal.ReleaseComObject(appointment);
                            appointment = InvokeComMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod, null);
                            continue;
                        }
                        var subject = appointment.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null,
                            appointment, new object[] { }).ToString();
                        var detailsHeader = InvokeComMember(appointment, Strings.GetString(16958), BindingFlags.GetProperty).ToString();
                        var location = appointment.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null,
                            appointment, new object[] { }).ToString();
                        var sourceId = InvokeComMember(appointment, Strings.GetString(16948), BindingFlags.GetProperty).ToString();
                        var detailsText = InvokeComMember(appointment, Strings.GetString(16933), BindingFlags.GetProperty).ToString();

                        var calendarActivity = getNewActivity();
                        calendarActivity.SourceId = sourceId;
                        // The location is appended in parentheses when present, giving for example
                        // "Review (Room 4)".
                        calendarActivity.DisplayName = subject + (string.IsNullOrEmpty(location) ? string.Empty : " (" + location + ")");
                        var categories = appointment.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null,
                            appointment, new object[] { }).ToString();
                        if (useCategories)
                        {
                            calendarActivity.Group = outlookGroups.GetGroup(categories);
                        }
                        else
                        {
                            // Subjects are matched case-insensitively, so "Standup" and "standup"
                            // share one group, named with whichever casing appears first. The
                            // group's colour comes from RandomColorGenerator given the subject.
                            if (!subjectGroups.ContainsKey(subject.ToLower()))
                            {
                                var group = getNewGroup();
                                group.DisplayName = subject;
                                group.DisplayKey = group.DisplayName;
                                group.Color = RandomColorGenerator.GetRandomColor(subject);
                                group.SourceId = subject;
                                subjectGroups.Add(subject.ToLower(), group);
                            }

                            calendarActivity.Group = subjectGroups[subject.ToLower()];
                        }

                        var detailsPrefix = Strings.GetString(17107);
                        // When both exist, the prefix and header are followed by a newline and the
                        // text. A header alone keeps the prefix, text alone is used bare, and
                        // neither gives an empty string.
                        var descriptionDetails = !string.IsNullOrEmpty(detailsHeader)
                            ? (!string.IsNullOrEmpty(detailsText)
                                ? detailsPrefix + detailsHeader + Environment.NewLine + detailsText
                                : detailsPrefix + detailsHeader)
                            : !string.IsNullOrEmpty(detailsText) ? detailsText : "";
                        calendarActivity.TooltipDescription = descriptionDetails;
                        calendarActivity.DetailsDescription = calendarActivity.DisplayName.GetPluginDetailsDescription(descriptionDetails);
                        calendarActivity.TooltipDescription = calendarActivity.DisplayName.GetPluginTooltipDescription(descriptionDetails);

                        if (allDayEvent)
                        {
                            // All-day events cover the whole requested range and are marked
                            // inactive instead of keeping their own times.
                            calendarActivity.StartTime = from;
                            calendarActivity.EndTime = to;
                            calendarActivity.IsActive = false;

                        }
                        else
                        {
                            // Timed events are clipped to the range by taking the later of the two
                            // starts and the earlier of the two ends.
                            calendarActivity.StartTime = (from > startTime ? from : startTime);
                            calendarActivity.EndTime = (to < endTime ? to : endTime);
                        }
                        calendarActivities.Add(calendarActivity);
                        Marshal.ReleaseComObject(appointment);
                        appointment = InvokeComMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod, null);
                    }
                    // These are released inside the loop, so each folder's COM objects are freed
                    // before the next calendar is opened.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendar);
                }

                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(session);
                //return work blocks as an array
                return calendarActivities.ToArray();
            }
            finally
            {
                //cleanup outlook
                if (outlook != null) Marshal.ReleaseComObject(outlook);
            }
        }

        /// <summary>
        /// Get a list of all calendar folders from outlook.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            List<OutlookCalendarFolder> allCalendarFolders;
            try
            {
                // A null type means Outlook has no ProgID registration, and this is reported as
                // Outlook not being installed.
                Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null) throw new InvalidOperationException("Outlook application is not installed.");

                outlook = Activator.CreateInstance(outlookType);
                var ns = InvokeComMember(outlook, Strings.GetString(17444), BindingFlags.GetProperty);
                var rootFolders = InvokeComMember(ns, Strings.GetString(17452), BindingFlags.GetProperty);
                allCalendarFolders = new List<OutlookCalendarFolder>();
                // The recursion starts at depth 0 with an empty path, so top-level folder names
                // appear without a prefix.
                IterateFolderStructure(allCalendarFolders, "", rootFolders, 0);
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(rootFolders);
            }
            finally
            {
                if (outlook != null) Marshal.ReleaseComObject(outlook);
            }
            return allCalendarFolders;
        }

        /// <summary>
        /// Appends every folder whose DefaultItemType is 1, named by its path joined with "&gt;"
        /// (for example "Mailbox&gt;Calendar&gt;Team") and identified by its EntryID. It descends
        /// into a folder's children when that folder has type 1 or the depth is at most 1. So the
        /// top two levels are always explored, but deeper branches are explored only below folders
        /// of type 1.
        /// </summary>
        private static void IterateFolderStructure(List<OutlookCalendarFolder> allSubFolders, string parentFolderName, object folders, int depth)
        {
            var subFolder = InvokeComMember(folders, "GetFirst", BindingFlags.InvokeMethod, null);
            while(subFolder != null)
            {
                try
                {   //add the folder
                    var folderType = (int)InvokeComMember(subFolder, "DefaultItemType", BindingFlags.GetProperty);
                    var subFolderName = InvokeComMember(subFolder, "Name", BindingFlags.GetProperty); //name of current folder
                    if (folderType == 1)
                    {
                        var subFolderId = InvokeComMember(subFolder, "EntryID", BindingFlags.GetProperty); //id of current folder
                        allSubFolders.Add(new OutlookCalendarFolder() { Name = string.IsNullOrEmpty(parentFolderName) ? subFolderName.ToString() : parentFolderName + @">" + (subFolderName == null ? null : subFolderName.ToString()), Id = subFolderId.ToString() });
                    }
                    var subSubFolders = InvokeComMember(subFolder, "Folders", BindingFlags.GetProperty);
                    if (folderType == 1 || depth <= 1)
                    {
                        IterateFolderStructure(allSubFolders, string.IsNullOrEmpty(parentFolderName) ? subFolderName.ToString() : parentFolderName + @">" + (subFolderName == null ? null : subFolderName.ToString()), subSubFolders, depth+1);
                    }
                    Marshal.ReleaseComObject(subSubFolders);
                    continue;
                }
                catch (Exception e)
                {
                    // A folder that fails any COM call is logged and skipped, and the rest of the
                    // walk carries on.
                    ApplicationLog.WriteError(e);
                    continue;
                }
                finally
                {
                    // Runs after the continue in the try as well as the one in the catch, so the
                    // current folder is always released and the walk always moves to the next
                    // folder.
                    Marshal.ReleaseComObject(subFolder);
                    subFolder = InvokeComMember(folders, "GetNext", BindingFlags.InvokeMethod, null); // and finally to the next folder
                }
            }
        }

        /// <summary>
        /// The flags choose a property get, a property set or a method call on the object's runtime
        /// COM type, with args passed in order.
        /// </summary>
        private static object InvokeComMember(object target, string memberName, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(memberName, flags, null, target, args);
        }
    }
}
