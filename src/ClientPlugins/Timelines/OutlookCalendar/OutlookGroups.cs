/*
 * Holds the groups an imported calendar's activities can belong to. There is one group per Outlook
 * category, plus a single default group that stands for the calendar being read and can be swapped
 * out. The importer adds the category groups first, calls SetDefaultGroup once per calendar, and
 * then looks up each appointment's group with GetGroup. Colours for category groups come from a
 * fixed table of Outlook colour indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        private Group _DefaultGroup;
        public Group DefaultGroup
        {
            get { return _DefaultGroup; }
        }

        /// <summary>
        /// Replaces the default rather than adding a second one, so the list only ever holds the
        /// most recent default. The previous calendar's group is removed before the new one is
        /// appended at the end.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_DefaultGroup)) Remove(_DefaultGroup);
            _DefaultGroup = defaultGroup;
            Add(_DefaultGroup);
        }

        /// <summary>
        /// Turns an Outlook category colour index into this application's colour value. Indexes 0
        /// through 25 each map to a fixed RGB triple; for example, index 3 yields the colour built
        /// from (16, 133, 67).
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(139, 80, 148);
                case 1:
                    return ColorHelper.RgbValuesToColor(218, 44, 38);
                case 2:
                    return ColorHelper.RgbValuesToColor(169, 136, 0);
                case 3:
                    return ColorHelper.RgbValuesToColor(16, 133, 67);
                case 4:
                    return ColorHelper.RgbValuesToColor(30, 132, 187);
                case 5:
                    return ColorHelper.RgbValuesToColor(6, 64, 170);
                case 6:
                    return ColorHelper.RgbValuesToColor(110, 38, 186);
                case 7:
                    return ColorHelper.RgbValuesToColor(193, 202, 51);
                case 8:
                    return ColorHelper.RgbValuesToColor(214, 36, 30);
                case 9:
                    return ColorHelper.RgbValuesToColor(255, 140, 0);
                case 10:
                    return ColorHelper.RgbValuesToColor(126, 142, 167);
                case 11:
                    return ColorHelper.RgbValuesToColor(126, 217, 87);
                case 12:
                    return ColorHelper.RgbValuesToColor(126, 126, 126);
                case 13:
                    return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:
                    return ColorHelper.RgbValuesToColor(42, 42, 42);
                case 16:
                    return ColorHelper.RgbValuesToColor(43, 157, 183);
                case 17:
                    return ColorHelper.RgbValuesToColor(140, 140, 140);
                case 18:
                    return ColorHelper.RgbValuesToColor(193, 193, 193);
                case 19:
                    return ColorHelper.RgbValuesToColor(255, 0, 0);
                case 20:
                    return ColorHelper.RgbValuesToColor(145, 66, 49);
                case 21:
                    return ColorHelper.RgbValuesToColor(251, 122, 20);
                case 22:
                    return ColorHelper.RgbValuesToColor(255, 255, 0);
                case 23:
                    return ColorHelper.RgbValuesToColor(150, 189, 45);
                case 24:
                    return ColorHelper.RgbValuesToColor(96, 111, 220);
                case 25:
                    return ColorHelper.RgbValuesToColor(0, 200, 33);
                // Any index outside 0–25 throws. The importer's category loop only catches
                // COMException, so this exception propagates out of GetEvents.
                default:
                    throw new ArgumentOutOfRangeException("No such Outlook calendar color");
            }
        }

        /// <summary>
        /// Chooses an appointment's group from its comma-separated category string, using only the
        /// first category and matching it exactly and case-sensitively against DisplayName. For
        /// "Travel, Client" the lookup uses "Travel". A null or empty string, or a first category
        /// with no matching group, falls back to the default.
        /// </summary>
        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must have been called first, because every fallback path returns the
            // default.
            if (DefaultGroup == null) throw new Exception("No default group set");
            if (string.IsNullOrEmpty(categories)) return DefaultGroup;
            var primaryCategory = categories.Split(new[] { ',' }, StringSplitOptions.None).First().Trim();
            var group = this.FirstOrDefault(g => g.DisplayName == primaryCategory);
            if (group == null) group = DefaultGroup;
            return group;
        }
    }
}
