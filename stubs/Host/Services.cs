// Stand-in for the host program's services: stored passwords, timeline saving and the document retriever contract.
using System.Text;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's stored-password service.</summary>
    public interface IPE
    {
        string Decrypt(string encryptedPassword);
    }

    /// <summary>The stand-in keeps a stored password as base64 of its UTF-8 bytes.</summary>
    public class StoredPasswords : IPE
    {
        public string Decrypt(string encryptedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; the stand-in keeps them in memory and gives each save a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public List<Timeline> Saved { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (Saved)
                Saved.Add(timeline);
            return Task.FromResult(new SaveTimelineResult(Interlocked.Increment(ref lastTimestamp)));
        }
    }

    public record SaveTimelineResult(long Timestamp);
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>Names the document in the active window.</summary>
    public interface IDocumentRetreiver
    {
        /// <summary>The document's name or full path, or null when the window shows none.</summary>
        string GetDocument(string processName, string windowTitle);
    }
}
