// Stand-in for the host program's settings and its day and time helpers.
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>The host's settings: a key-value store whose snapshots do not change, and whose changes reach subscribers.</summary>
    public class GlobalAppSettings
    {
        public const string DayStartShiftKey = "DayStartShift";
        public const string DataDirKey = "DataDir";

        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();
        private Dictionary<string, object> values = new();

        public GlobalAppSettings(string dataDir, TimeSpan dayStartShift)
        {
            values[DataDirKey] = dataDir;
            values[DayStartShiftKey] = dayStartShift;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(values);

        public IGlobalAppSettingsSnapshot GetSnapshot(object context, bool fresh) => GetSnapshot();

        /// <summary>Calls the handler with each later change; a handler that throws does not stop the others.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            lock (subscribers)
                subscribers.Add(handler);
            return new Unsubscriber(() => { lock (subscribers) subscribers.Remove(handler); });
        }

        public void Set(string key, object value)
        {
            Action<IGlobalAppSettingsSnapshot>[] handlers;
            lock (subscribers)
            {
                values = new Dictionary<string, object>(values) { [key] = value };
                handlers = subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var handler in handlers)
            {
                try
                {
                    handler(snapshot);
                }
                catch (Exception ex)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
            }
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, object> values;

            public Snapshot(Dictionary<string, object> values) => this.values = values;

            public T Get<T>(string key) => values.TryGetValue(key, out var value) && value is T typed ? typed : default;

            public string DataDir() => Get<string>(DataDirKey);

            public TimeSpan GetDayStartShift() => Get<TimeSpan>(DayStartShiftKey);
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action unsubscribe;

            public Unsubscriber(Action unsubscribe) => this.unsubscribe = unsubscribe;

            public void Dispose() => unsubscribe();
        }
    }

    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();

        /// <summary>How long after midnight a day starts.</summary>
        TimeSpan GetDayStartShift();
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Day numbers count days as DateOnly.DayNumber does; a day runs from its midnight plus the shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int dayNumber, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(dayNumber).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int dayNumber, TimeSpan dayStartShift) =>
            AsStartDateTime(dayNumber + 1, dayStartShift);

        /// <summary>The start of the shifted day that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) =>
            (time - dayStartShift).Date + dayStartShift;

        /// <summary>The time on the clock of a day that starts at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>A time as the host keeps it: a UTC time turned local, any other as it is.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}
