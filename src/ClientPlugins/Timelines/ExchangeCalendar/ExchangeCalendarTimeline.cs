namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Plugins.Timelines;

    using System;

    /// <summary>
    /// Represents an exchange calendar timeline.
    /// </summary>
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeCalendarTimeline"/> class.
        /// </summary>
        /// <param name="timelineType">Timeline type.</param>
        /// <param name="typeName">Type name.</param>
        /// <param name="genericTypeName">Generic type name.</param>
        /// <param name="getDefaultDisplayName">Get default display name delegate.</param>
        public ExchangeCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>
        /// Gets the activity color.
        /// </summary>
        public int Color
        {
            get => this.GetPropertyValueOrDefault<int>(nameof(Color));
            set => this.Properties[nameof(Color)] = value;
        }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        public string AccessToken
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => this.Properties[nameof(AccessToken)] = value;
        }

        /// <summary>
        /// Gets user token cache serialized.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => this.GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => this.Properties[nameof(SerializedTokenCache)] = value;
        }

        /// <summary>
        /// Gets token valid date.
        /// </summary>
        public string ValidUntilUtc
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => this.Properties[nameof(ValidUntilUtc)] = value;
        }

        /// <summary>
        /// Gets the serialized token cache format.
        /// </summary>
        public string SerializedTokenCacheFormat
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => this.Properties[nameof(SerializedTokenCacheFormat)] = value;
        }

        /// <summary>
        /// Gets the exchange calendar id.
        /// </summary>
        public string ExchangeCalendarId
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => this.Properties[nameof(ExchangeCalendarId)] = value;
        }

        /// <summary>
        /// Gets the selected calendars.
        /// </summary>
        public string[] SelectedCalendars
        {
            get => this.GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
            set => this.Properties[nameof(SelectedCalendars)] = value;
        }
    }
}
