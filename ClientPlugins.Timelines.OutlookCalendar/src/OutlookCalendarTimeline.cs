/*
 * Keeps the timeline's calendar settings in its Properties store under the key names from
 * OutlookCalendarModelItem. Each getter writes a default back when the property is missing.
 */
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Timelines;
    using ClientPlugins.Timelines.OutlookCalendar.Wizard;

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            set => Properties[OutlookCalendarModelItem.OutlookCalendarListPropertyName] = value;
            // When the property is absent, the getter stores an empty list through the setter
            // before returning it, so reading also adds the property.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(OutlookCalendarModelItem.OutlookCalendarListPropertyName) ?? 
                   (OutlookCalendars = new List<OutlookCalendar>());
        }

        public bool UseCategories
        {
            set => Properties[OutlookCalendarModelItem.UseCategoriesPropertyName] = value;
            // Missing values default to true, and that true is stored, so later reads find it.
            get => GetPropertyValueOrDefault<bool?>(OutlookCalendarModelItem.UseCategoriesPropertyName) ?? (UseCategories = true);
        }

        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : 
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
