// Stand-in for the FirebaseAdmin package (not served here): only the members the project calls.
// Instead of pushing to devices, each multicast message is appended as one JSON line to the file
// AppOptions.Outbox names (this stand-in's own option, in place of the service credential).
using System.Collections.Concurrent;
using System.Text.Json;

namespace FirebaseAdmin
{
    public class AppOptions
    {
        public string? Outbox { get; set; }
    }

    public sealed class FirebaseApp
    {
        private static readonly ConcurrentDictionary<string, FirebaseApp> Apps = new();

        private FirebaseApp(AppOptions options) => Options = options;

        public AppOptions Options { get; }

        public static FirebaseApp Create(AppOptions options, string name) =>
            Apps.TryAdd(name, new FirebaseApp(options)) ? Apps[name]
                : throw new ArgumentException($"FirebaseApp named {name} already exists.");

        public static FirebaseApp? GetInstance(string name) => Apps.GetValueOrDefault(name);
    }
}

namespace FirebaseAdmin.Messaging
{
    public class Notification
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
    }

    public class MulticastMessage
    {
        public IReadOnlyList<string> Tokens { get; set; } = [];
        public Notification? Notification { get; set; }
    }

    public class BatchResponse
    {
        public int SuccessCount { get; init; }
        public int FailureCount { get; init; }
    }

    public sealed class FirebaseMessaging
    {
        private static readonly SemaphoreSlim WriteLock = new(1, 1);
        private readonly FirebaseApp app;

        private FirebaseMessaging(FirebaseApp app) => this.app = app;

        public static FirebaseMessaging GetMessaging(FirebaseApp app) => new(app);

        public async Task<BatchResponse> SendEachForMulticastAsync(MulticastMessage message)
        {
            if (message.Tokens.Count == 0)
            {
                throw new ArgumentException("Tokens must not be empty.");
            }
            var outbox = app.Options.Outbox ?? throw new InvalidOperationException("No outbox is set.");
            var line = JsonSerializer.Serialize(new { message.Tokens, message.Notification?.Title, message.Notification?.Body });
            await WriteLock.WaitAsync();
            try
            {
                await File.AppendAllTextAsync(outbox, line + Environment.NewLine);
            }
            finally
            {
                WriteLock.Release();
            }
            // Every token is counted as a success and FailureCount stays zero in this stub, unlike
            // FirebaseMessaging, which reports a per-token result and counts tokens the service
            // rejects as failures.
            return new BatchResponse { SuccessCount = message.Tokens.Count };
        }
    }
}
