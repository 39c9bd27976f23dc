using System.Text.Json;

namespace PriteTro.Transfer;

/// <summary>The receiving computer: its record of a batch and the requests it reads.</summary>
public sealed partial class Receiver
{
    /// <summary>How long the person is offered the batch before it is declined.</summary>
    public static readonly TimeSpan AskFor = TimeSpan.FromMinutes(10);
    /// <summary>What the wire says: camel-case names, matched without regard to case.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where a batch stands.</summary>
    public enum State
    {
        /// <summary>
        /// The numbers are explicit, so the values stay fixed if members are reordered.
        /// </summary>
        Waiting = 0,
        Accepted = 1,
        Declined = 2,
        Done = 3,
    }

    /// <summary>One file of a batch: its part on disk while it comes in, and the SHA-256 it must end with.</summary>
    public sealed class Incoming
    {
        /// <summary>
        /// Received, Done and SavedAs start at their defaults. A file is first measured from its
        /// part on disk when its first upload arrives.
        /// </summary>
        public Incoming(int index, string name, long size, string sha256, string part)
        {
            Index = index;
            Name = name;
            Size = size;
            Sha256 = sha256;
            Part = part;
        }

        public int Index { get; }
        public string Name { get; }
        public long Size { get; }
        public string Sha256 { get; }
        /// <summary>Where the file is kept until the SHA-256 has checked - a hidden part in the receiving folder, so a file that stops midway is not the real one.</summary>
        public string Part { get; }
        /// <summary>
        /// This is a field that is updated while the body streams. Receive keeps it equal to the
        /// part's length whenever it returns.
        /// </summary>
        public long Received;
        public bool Done;
        public string? SavedAs;
        /// <summary>The part is one writer's: a second writer is turned away rather than writing into the same bytes.</summary>
        public readonly SemaphoreSlim Busy = new(1, 1);
    }

    /// <summary>One batch between the two computers.</summary>
    public sealed class Batch
    {
        public Batch(Guid id, Sender from, IReadOnlyList<Incoming> files)
        {
            Id = id;
            From = from;
            Files = files;
            // The asking time is set once, when the batch is made. Expire and Prune measure from
            // it.
            Asked = DateTimeOffset.UtcNow;
        }

        public Guid Id { get; }
        public Sender From { get; }
        public IReadOnlyList<Incoming> Files { get; }
        /// <summary>
        /// This is computed on every read and not stored. The file list never changes after
        /// construction.
        /// </summary>
        public long Bytes => Files.Sum(f => f.Size);
        /// <summary>
        /// The state is read and written under a lock on the batch itself.
        /// </summary>
        public State State;
        // When the person was asked.
        public DateTimeOffset Asked;
    }

    // What the phone sends: the list of files it offers.
    private sealed record BatchRequest(FileRequest[]? Files);

    /// <summary>
    /// The Mime value is read from the wire but does not affect how the file is received or named.
    /// </summary>
    private sealed record FileRequest(string? Name, long Size, string? Sha256, string? Mime);
}
