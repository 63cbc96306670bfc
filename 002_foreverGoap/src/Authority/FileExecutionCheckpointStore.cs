/*
 * Stores execution checkpoints as JSON at one fixed path. Load reads the file back through a
 * strict private shape, and SaveAsync writes through AtomicCheckpointFile.
 */
using forever.Goap.Execution;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority;

public sealed class FileExecutionCheckpointStore : IExecutionCheckpointStore
{
    private readonly string path;

    public FileExecutionCheckpointStore(string path)
    {
        // Resolved once against the current directory, so later changes to that directory do not
        // move the file.
        this.path = Path.GetFullPath(path);
    }

    public ExecutionCheckpoint? Load()
    {
        // A missing file means no checkpoint, not an error.
        if (!File.Exists(path)) return null;
        // Required properties that are absent throw from Json.NET. A file containing just "null"
        // yields null and is rejected here.
        var value = JsonConvert.DeserializeObject<CheckpointData>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Checkpoint is empty.");
        return new ExecutionCheckpoint(value.DefinitionVersion, value.ActionIds, value.Cursor, value.PendingRequest);
    }

    public Task SaveAsync(ExecutionCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        // The write is synchronous and the returned task is already completed. Cancellation is
        // checked only before writing. Load reads through CheckpointData, so the serialized
        // checkpoint's property names must match it.
        AtomicCheckpointFile.Write(path, checkpoint, cancellationToken);
        return Task.CompletedTask;
    }

    private sealed class CheckpointData
    {
        [JsonProperty(Required = Required.Always)] public string DefinitionVersion { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public List<string> ActionIds { get; set; } = [];
        [JsonProperty(Required = Required.Always)] public int Cursor { get; set; }
        /// <summary>
        /// The only optional field, and it may be absent or null.
        /// </summary>
        public ActionRequest? PendingRequest { get; set; }
    }
}
