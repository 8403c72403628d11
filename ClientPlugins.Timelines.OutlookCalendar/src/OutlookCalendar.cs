/*
 * Pulls appointments out of Outlook through late-bound COM calls and turns them into timeline
 * activities, and lists the calendar folders that can be chosen for import. GetEvents first turns
 * Outlook's categories into groups held in an OutlookGroups list. For each requested calendar it
 * then installs that calendar's own default group, restricts the folder's items to the requested
 * period and converts each remaining appointment into an Activity. Each activity goes either to
 * the group of its first category or to a group keyed by its subject. GetAllCalendarFolders walks
 * the folder tree through addCalendarFoldersRecursive to collect path-style names and entry ids.
 * All Outlook members are reached by name through InvokeMember, and COM objects are released with
 * Marshal.ReleaseComObject once their loop step or stage is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// One calendar chosen for import: GetEvents uses Name and Color for that calendar's default
    /// group, and a null OutlookCalendarId selects Outlook's default calendar folder instead of a
    /// lookup by entry id.
    /// </summary>
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }

    /// <summary>
    /// Category groups plus one default group that is also kept in the list, so GetGroup can fall
    /// back to it for appointments whose category has no group.
    /// </summary>
    public class OutlookGroups : List<Group>
    {

        private Group defaultGroup;

        public Group DefaultGroup
        {
            get
            {
                return defaultGroup;
            }
        }

        /// <summary>
        /// Removes the previous default before adding the new one, so when GetEvents calls this
        /// once per calendar, the list holds the category groups plus only the current calendar's
        /// default.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }
            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        /// This accepts category colour indexes 0 to 25 only. Any other value throws. GetEvents passes
        /// none: a category with no colour gets a colour generated from its name there.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(133, 133, 133);
                case 1: return ColorHelper.RgbValuesToColor(181, 45, 45);
                case 2: return ColorHelper.RgbValuesToColor(244, 73, 9);
                case 3: return ColorHelper.RgbValuesToColor(237, 93, 7);
                case 4: return ColorHelper.RgbValuesToColor(247, 129, 5);
                case 5: return ColorHelper.RgbValuesToColor(253, 185, 0);
                case 6: return ColorHelper.RgbValuesToColor(255, 243, 0);
                case 7: return ColorHelper.RgbValuesToColor(172, 195, 33);
                case 8: return ColorHelper.RgbValuesToColor(92, 152, 41);
                case 9: return ColorHelper.RgbValuesToColor(43, 160, 50);
                case 10: return ColorHelper.RgbValuesToColor(53, 151, 143);
                case 11: return ColorHelper.RgbValuesToColor(53, 168, 247);
                case 12: return ColorHelper.RgbValuesToColor(97, 152, 169);
                case 13: return ColorHelper.RgbValuesToColor(160, 160, 160);
                case 14: return ColorHelper.RgbValuesToColor(169, 169, 169);
                case 15: return ColorHelper.RgbValuesToColor(185, 185, 185);
                case 16: return ColorHelper.RgbValuesToColor(187, 74, 173);
                case 17: return ColorHelper.RgbValuesToColor(44, 46, 248);
                case 18: return ColorHelper.RgbValuesToColor(137, 91, 197);
                case 19: return ColorHelper.RgbValuesToColor(131, 23, 209);
                case 20: return ColorHelper.RgbValuesToColor(169, 50, 189);
                case 21: return ColorHelper.RgbValuesToColor(218, 44, 177);
                case 22: return ColorHelper.RgbValuesToColor(247, 54, 126);
                case 23: return ColorHelper.RgbValuesToColor(167, 26, 26);
                case 24: return ColorHelper.RgbValuesToColor(189, 50, 7);
                case 25: return ColorHelper.RgbValuesToColor(209, 112, 55);
            }
            throw new ArgumentOutOfRangeException("Argument is not one of possible values");
        }

        /// <summary>
        /// Takes an appointment's comma-separated Categories text and uses only its first entry,
        /// trimmed: "Travel, Work" looks up "Travel". Matching on DisplayName is exact and
        /// case-sensitive, and an empty or unmatched category gives the default group.
        /// SetDefaultGroup must have been called first, otherwise this throws.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Default group not found");
            }
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }
            var categoryName = categories.Split(new[] { "," }, StringSplitOptions.None).First().Trim();
            // Category groups are added before any default group, so a category sharing the
            // calendar's name is found ahead of the default.
            var group = this.FirstOrDefault(g => g.DisplayName == categoryName);
            if (group == null)
            {
                group = DefaultGroup;
            }
            return group;
        }

    }

    public static class OutlookCalendarImporter
    {

        /// <summary>
        /// Walks a COM Folders collection with GetFirst/GetNext, adding every folder whose
        /// DefaultItemType is Outlook's appointment type. The folder's name is joined to the
        /// parent's path with backslashes, for example "Mailbox\Calendar\Team". depth is 0 for the
        /// store-level collection passed by GetAllCalendarFolders.
        /// </summary>
        private static void addCalendarFoldersRecursive(List<OutlookCalendarFolder> returnFolders, string parentName, object calendarFolders, int depth)
        {
            object innerFolder = InvokeMember(calendarFolders, "GetFirst", BindingFlags.InvokeMethod);
            while (innerFolder != null)
            {
                try
                {
                    var folderType = (int)InvokeMember(innerFolder, "DefaultItemType", BindingFlags.GetProperty, Array.Empty<object>());
                    var folderName = InvokeMember(innerFolder, "Name", BindingFlags.GetProperty, Array.Empty<object>());
                    if (folderType == 1)
                    {
                        var folderId = InvokeMember(innerFolder, "EntryID", BindingFlags.GetProperty, Array.Empty<object>());
                        returnFolders.Add(new OutlookCalendarFolder
                        {
                            Name = (string.IsNullOrEmpty(parentName)) ? folderName.ToString() : (parentName + @"\" + ((folderName != null) ? folderName.ToString() : null)),
                            Id = folderId.ToString()
                        });
                    }
                    object innerFolders = InvokeMember(innerFolder, "Folders", BindingFlags.GetProperty, Array.Empty<object>());
                    // Calendar folders are searched at any depth, but other folders only while
                    // depth is 0 or 1. A non-calendar folder inside the third level of collections
                    // is therefore not opened.
                    if (folderType == 1 || depth <= 1)
                    {
                        addCalendarFoldersRecursive(returnFolders, (string.IsNullOrEmpty(parentName)) ? folderName.ToString() : (parentName + @"\" + ((folderName != null) ? folderName.ToString() : null)), innerFolders, depth + 1);
                    }
                    Marshal.ReleaseComObject(innerFolders);
                }
                catch (Exception ex)
                {
                    // A folder that fails is logged and skipped; the finally block still releases
                    // it and moves to the next sibling, so one bad folder does not end the walk.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(innerFolder);
                    innerFolder = InvokeMember(calendarFolders, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Returns one Activity per appointment overlapping from..to across the given calendars,
        /// with timed appointments clipped to that range. useCategories chooses category groups
        /// over groups built from subjects.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            dynamic OutlookApplication = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaches to a running Outlook first. A FileNotFoundException whose
                        // message mentions GetActiveObject is logged and the attach is retried
                        // once; any other FileNotFoundException propagates.
                        OutlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("GetActiveObject"))
                        {
                            throw;
                        }
                        ApplicationLog.WriteError(ex);
                        OutlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // No running instance could be reached through COM, so a new Outlook instance
                    // is started.
                    OutlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }
                // The session is used for GetFolderFromID, and the MAPI namespace for categories
                // and the default calendar folder.
                dynamic session = InvokeMember(OutlookApplication, "Session", BindingFlags.GetProperty, Array.Empty<object>());
                dynamic mapiNameSpace = InvokeMember(OutlookApplication, "GetNamespace", BindingFlags.InvokeMethod, new object[] { "MAPI" });
                List<Activity> activities = new List<Activity>();
                OutlookGroups groups = new OutlookGroups();
                try
                {
                    // Each Outlook category becomes a group whose name also serves as DisplayKey
                    // and SourceId. A COMException here is swallowed, so calendars still import,
                    // with only default groups to match against.
                    IEnumerable categories = (IEnumerable)InvokeMember(mapiNameSpace, "Categories", BindingFlags.GetProperty, Array.Empty<object>());
                    foreach (object category in categories)
                    {
                        Group group = getNewGroup();
                        group.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty, Array.Empty<object>()).ToString();
                        group.DisplayKey = group.DisplayName;
                        var categoryColor = (int)InvokeMember(category, "Color", BindingFlags.GetProperty, Array.Empty<object>());
                        // Only colour indexes 0 to 25 go to MapOutlookColorToColor, which would
                        // throw on others; any other value gets a colour derived from the category
                        // name.
                        group.Color = (categoryColor >= 0 && categoryColor <= 25) ? OutlookGroups.MapOutlookColorToColor(categoryColor) : RandomColorGenerator.GetRandomColor(group.DisplayName);
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // Keeps items that start before to and end after from, meaning any overlap with
                // the period: with from 09:00 and to 17:00, an 08:00–10:00 meeting passes. The
                // dates are formatted with the "g" short date/time pattern of the current culture.
                string restrictPeriodFilter = "[Start] < '" + to.ToString("g") + "' AND [End] > '" + from.ToString("g") + "'";
                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    dynamic calendarFolder;
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        // 9 is Outlook's default-folder code for the calendar.
                        calendarFolder = InvokeMember(mapiNameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, new object[] { 9 });
                    }
                    else
                    {
                        calendarFolder = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, new object[] { outlookCalendar.OutlookCalendarId });
                    }
                    dynamic calendarItems = InvokeMember(calendarFolder, "Items", BindingFlags.GetProperty);
                    Group defaultGroup = getNewGroup();
                    defaultGroup.Color = outlookCalendar.Color;
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    groups.SetDefaultGroup(defaultGroup);
                    // Sorting on [Start] and setting IncludeRecurrences both happen before
                    // Restrict, the order Outlook needs to expand recurring appointments into
                    // individual occurrences in the restricted set.
                    InvokeMember(calendarItems, "Sort", BindingFlags.InvokeMethod, new object[] { "[Start]", false });
                    InvokeMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, new object[] { true });
                    dynamic restrictedItems = InvokeMember(calendarItems, "Restrict", BindingFlags.InvokeMethod, new object[] { restrictPeriodFilter });
                    object appItem = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    // Subject groups are built per calendar, so the same subject in two calendars
                    // yields two separate group objects.
                    Dictionary<string, Group> categoryOutlookGroups = new Dictionary<string, Group>();

                    while (appItem != null)
                    {
                        var appStart = (DateTime)InvokeMember(appItem, "Start", BindingFlags.GetProperty);
                        var appEnd = (DateTime)InvokeMember(appItem, "End", BindingFlags.GetProperty);
                        var isAllDayEvent = (bool)InvokeMember(appItem, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed items are skipped when they lie outside from..to or their end is
                        // not after their start. All-day items are skipped when their start,
                        // converted by FromUnshiftedDateTime, is later than the start of from's
                        // day under dayStartShift.
                        if ((!isAllDayEvent && ((appStart > to) || (appEnd < from) || appStart >= appEnd)) || (isAllDayEvent && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(appStart) > from.AsStartDate(dayStartShift)))
                        {
                            // Releasing and advancing must happen before continue, or the loop
                            // would revisit the same item forever.
                            Marshal.ReleaseComObject(appItem);
                            appItem = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                            continue;
                        }

                        var appName = InvokeMember(appItem, "Subject", BindingFlags.GetProperty).ToString();
                        var appOrganizer = InvokeMember(appItem, "Organizer", BindingFlags.GetProperty).ToString();
                        var appLocation = InvokeMember(appItem, "Location", BindingFlags.GetProperty).ToString();
                        var appId = InvokeMember(appItem, "EntryID", BindingFlags.GetProperty).ToString();
                        var appBody = InvokeMember(appItem, "Body", BindingFlags.GetProperty).ToString();

                        Activity activity = getNewActivity();
                        activity.SourceId = appId;
                        // Location is appended in parentheses when present, e.g. "Standup (Room
                        // 4)".
                        activity.DisplayName = appName + ((!string.IsNullOrEmpty(appLocation)) ? " (" + appLocation + ")" : "");
                        var appCategory = InvokeMember(appItem, "Categories", BindingFlags.GetProperty).ToString();
                        if (useCategories)
                        {
                            activity.Group = groups.GetGroup(appCategory);
                        }
                        else
                        {
                            var categoryName = appName;
                            // Keys are lower-cased, so "Standup" and "standup" share one group,
                            // which is named after whichever spelling came first.
                            if (!categoryOutlookGroups.ContainsKey(categoryName.ToLower()))
                            {
                                Group group = getNewGroup();
                                group.DisplayName = categoryName;
                                group.DisplayKey = group.DisplayName;
                                group.Color = RandomColorGenerator.GetRandomColor(categoryName);
                                group.SourceId = categoryName;
                                categoryOutlookGroups.Add(categoryName.ToLower(), group);
                            }
                            activity.Group = categoryOutlookGroups[categoryName.ToLower()];
                        }
                        // Organizer and body give "Created by: X", a newline, then the body;
                        // organizer alone gives just the "Created by" line; body alone gives the
                        // body; neither gives "".
                        var appTooltipDescription = (!(string.IsNullOrEmpty(appOrganizer) && string.IsNullOrEmpty(appBody))) ? (string.IsNullOrEmpty(appOrganizer) ? appBody : ("Created by: " + appOrganizer + (string.IsNullOrEmpty(appBody) ? "" : (Environment.NewLine + appBody)))) : "";
                        activity.TooltipDescription = appTooltipDescription;
                        // Both helpers receive the raw text built above, so the final
                        // TooltipDescription comes from GetPluginTooltipDescription, not from the
                        // assignment just before.
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(appTooltipDescription);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(appTooltipDescription);
                        if (isAllDayEvent)
                        {
                            // An all-day event covers the whole requested range and is marked
                            // inactive.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Clips to the requested range: an 08:00–10:00 item with from 09:00
                            // becomes 09:00–10:00.
                            activity.StartTime = (from > appStart) ? from : appStart;
                            activity.EndTime = (to < appEnd) ? to : appEnd;
                        }
                        activities.Add(activity);

                        Marshal.ReleaseComObject(appItem);
                        appItem = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }
                    // Per-calendar COM objects are released before the next calendar is opened.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }
                Marshal.ReleaseComObject(mapiNameSpace);
                Marshal.ReleaseComObject(session);
                return activities.ToArray();
            }
            finally
            {
                // The application object is released here whether the import returned or threw.
                if (OutlookApplication != null)
                {
                    Marshal.ReleaseComObject(OutlookApplication);
                }
            }
        }

        /// <summary>
        /// Always starts Outlook through Activator, unlike GetEvents, which tries a running
        /// instance first. The walk begins at the session's store-level Folders with an empty
        /// parent path and depth 0.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic OutlookApplication = null;
            dynamic mapiNameSpace;
            dynamic calendarFolders;
            try
            {
                OutlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                mapiNameSpace = InvokeMember(OutlookApplication, "Session", BindingFlags.GetProperty, Array.Empty<object>());
                calendarFolders = InvokeMember(mapiNameSpace, "Folders", BindingFlags.GetProperty, Array.Empty<object>());


                List<OutlookCalendarFolder> returnCalendarFolders = new List<OutlookCalendarFolder>();
                addCalendarFoldersRecursive(returnCalendarFolders, "", calendarFolders, 0);

                Marshal.ReleaseComObject(mapiNameSpace);
                Marshal.ReleaseComObject(calendarFolders);
                return returnCalendarFolders;
            }
            finally
            {
                if (OutlookApplication != null)
                {
                    Marshal.ReleaseComObject(OutlookApplication);
                }
            }
        }

		/// <summary>
		/// Late-bound call by name through reflection on the COM object's runtime type; omitting
		/// args passes an empty array, and target must not be null.
		/// </summary>
		private static object InvokeMember(object target, string memberName, BindingFlags bindingFlags, params object[] args)
		{
			return target.GetType().InvokeMember(memberName, bindingFlags, null, target, args);
		}
	}
}
