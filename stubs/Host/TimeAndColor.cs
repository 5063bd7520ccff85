// Stand-in of the host's date, day-start-shift, colour and text helpers that the timeline parts call.
using System.Globalization;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.AppSettings;

    public static class DateTimeHelper
    {
        /// <summary>The day start shift in force; the host sets it from its settings.</summary>
        public static TimeSpan DayStartShift { get; set; }

        /// <summary>A calendar time (a date's midnight starts its day) on the shifted clock.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time + DayStartShift;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int dayNumber, TimeSpan dayStartShift) => dayNumber.AsStartDateTime(dayStartShift);

        public static DateTime AsEndDateTime(int dayNumber, TimeSpan dayStartShift) => dayNumber.AsEndDateTime(dayStartShift);
    }

    /// <summary>How long after midnight the user's day starts.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        private readonly TimeSpan _shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift._shift;

        public static implicit operator DayStartShift(TimeSpan shift) => new(shift);
    }

    public static class DayStartShiftExtensions
    {
        public const string DayStartShiftSetting = "DayStartShift";

        /// <summary>The day start shift of the settings file, as a time of day ("06:00"); midnight when missing.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(TimeSpan.Parse(settings.Get<string>(DayStartShiftSetting) ?? "0", CultureInfo.InvariantCulture));

        /// <summary>The shifted clock's time: the day's start reads as midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>When the day of this day number starts.</summary>
        public static DateTime AsStartDateTime(this int dayNumber, DayStartShift dayStartShift) =>
            Time.DayNumbers.ToDate(dayNumber) + (TimeSpan)dayStartShift;

        /// <summary>When the day of this day number ends: the next day's start.</summary>
        public static DateTime AsEndDateTime(this int dayNumber, DayStartShift dayStartShift) =>
            AsStartDateTime(dayNumber + 1, dayStartShift);

        /// <summary>When the day that holds this time starts.</summary>
        public static DateTime AsStartDate(this DateTime time, DayStartShift dayStartShift) =>
            (time - (TimeSpan)dayStartShift).Date + (TimeSpan)dayStartShift;
    }

}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Day numbers count days from 1 January of year 1.</summary>
    public static class DayNumbers
    {
        public static int FromDate(DateTime date) => (int)(date.Date.Ticks / TimeSpan.TicksPerDay);

        public static DateTime ToDate(int dayNumber) => new(dayNumber * TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    /// <summary>The host's clock calls, on .NET's TimeProvider.</summary>
    public static class TimeProviderExtensions
    {
        public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind) =>
            DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);

        public static DateTime GetLocalDateTimeToday(this TimeProvider timeProvider) => timeProvider.GetLocalNow().DateTime.Date;

        /// <summary>A time as the local clock reads it.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random but always the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var seed = text.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
            return new Random(seed).Next(0x1000000);
        }
    }

    /// <summary>Colours as 0xRRGGBB, the form the groups keep.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>"#RRGGBB" or "#AARRGGBB" to 0xAARRGGBB, opaque when it has no alpha.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            return (int)(uint.Parse(hex, NumberStyles.HexNumber) | (hex.Length <= 6 ? 0xFF000000 : 0));
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string? description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string? description) => description ?? "";
    }
}
