// Stand-in for the host program's helpers: threads, the log, colours, descriptions and COM look-up.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>Colours are kept as ints in 0xAARRGGBB form.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) =>
            unchecked((int) 0xFF000000) | (red << 16) | (green << 8) | blue;

        /// <summary>"#rrggbb" to an opaque colour.</summary>
        public static int ToArgb(string htmlColor)
        {
            var rgb = Convert.ToInt32(htmlColor.TrimStart('#'), 16);
            return RgbValuesToColor((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }

    /// <summary>Gives a name the same colour every time.</summary>
    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string name)
        {
            uint hash = 2166136261;
            foreach (var c in name)
                hash = (hash ^ c) * 16777619;
            return ColorHelper.RgbValuesToColor(64 + (int) (hash % 160), 64 + (int) (hash / 160 % 160), 64 + (int) (hash / 25600 % 160));
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log; the stand-in writes to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    /// <summary>The texts the host shows for a plug-in's activity: its name, then its description when there is one.</summary>
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int) 0x800401E3);

        /// <summary>No program registers a running object here, so this answers as Windows does when none runs.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running {progId}.", MK_E_UNAVAILABLE);
    }
}
