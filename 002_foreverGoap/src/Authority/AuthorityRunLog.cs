/*
 * Records the start of a server run as a create-only row in Business Central and returns a receipt
 * with its id and settings version. CreateAsync first calls Normalize, which validates the
 * caller's snapshot, rewrites each configuration into canonical JSON and derives SHA-256 hashes
 * and the settings version. It then POSTs the row. On a conflict or bad request it GETs the stored
 * row to tell an identical resubmission apart from a clash. Both paths accept a row only if
 * Matches finds every submitted field echoed back exactly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority {
  /// <summary>Complete immutable identity of a newly opened server run.</summary>
  public sealed class AuthorityRunLogSnapshot {
    /// <summary>
    /// Must not be Guid.Empty. It is the key of the stored row and the id the receipt returns.
    /// </summary>
    public Guid RunId { get; set; }
    /// <summary>
    /// Must have DateTimeKind.Utc. It is sent truncated to a 10 ms boundary, so sub-10 ms precision
    /// is lost.
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Required, not whitespace-only, and at most 20 characters.
    /// </summary>
    public string WorldSettingsCode { get; set; } = "DEFAULT";
    public int WorldSeed { get; set; }
    /// <summary>
    /// Must be zero or greater. WorldSeed, in contrast, accepts any int.
    /// </summary>
    public int WipeGeneration { get; set; }
    public string WorldSchemaId { get; set; } = "";
    public string WorldSchemaVersion { get; set; } = "";
    /// <summary>
    /// Must be a JSON object of at most 65536 characters with no duplicate keys and no
    /// credential-like property names. It is stored in canonical form, not as given.
    /// </summary>
    public string WorldConfigurationJson { get; set; } = "";
    public string GenerationSchemaId { get; set; } = "";
    public string GenerationSchemaVersion { get; set; } = "";
    /// <summary>
    /// Same rules as the world configuration, but the limit is 2097152 characters.
    /// </summary>
    public string GenerationConfigurationJson { get; set; } = "";
    public string SimulationSchemaId { get; set; } = "";
    public string SimulationSchemaVersion { get; set; } = "";
    public string SimulationConfigurationJson { get; set; } = "";
    /// <summary>
    /// Required, at most 2048 characters, and it must be canonical base64 that decodes to at least
    /// one byte.
    /// </summary>
    public string WorldClockCheckpoint { get; set; } = "";
  }

  /// <summary>Server-assigned identity of an immutable run-log row.</summary>
  public sealed class AuthorityRunLogReceipt {
    public Guid ServerRunId { get; set; }
    /// <summary>
    /// A 64-character lowercase hex SHA-256 digest of the version-relevant settings. It excludes
    /// run id, start time, checkpoint and raw configuration text, so runs with equal settings share
    /// it.
    /// </summary>
    public string SettingsVersion { get; set; } = "";
    /// <summary>
    /// Accepts exactly the format Hash produces. Uppercase hex or a 63-character string returns
    /// false, and null returns false instead of throwing.
    /// </summary>
    public static bool IsSettingsVersion(string value) {
      return value != null && value.Length == 64
        && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }
  }

  /// <summary>Appends create-only, immutable authority run snapshots.</summary>
  public sealed class BusinessCentralRunLogStore : IDisposable {
    /// <summary>
    /// Sends the requests and is disposed together with this store.
    /// </summary>
    private readonly BusinessCentralHttp http;

    public BusinessCentralRunLogStore(BusinessCentralOptions options, HttpMessageHandler handler = null) {
      http = new BusinessCentralHttp(options, handler);
    }
    /// <summary>
    /// Throws ArgumentException from Normalize before any request is sent. Throws
    /// InvalidDataException when the server's row differs from the normalized snapshot. The receipt
    /// is built locally and returned only after the server echoes every field.
    /// </summary>
    public async Task<AuthorityRunLogReceipt> CreateAsync(AuthorityRunLogSnapshot snapshot, CancellationToken ct) {
      // Later steps read every value from this normalized copy. The body, the comparison and the
      // receipt therefore all use the same canonical strings and truncated time.
      var snapshotForSubmission = Normalize(snapshot);
      // The "fff" format is safe here because the start time is already a multiple of 10 ms. For
      // example, 12:00:00.1234567 becomes 12:00:00.120.
      var body = new JObject {
        ["runId"] = snapshotForSubmission.RunId.ToString("D"),
        ["startedAt"] = snapshotForSubmission.StartedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        ["settingsVersion"] = snapshotForSubmission.SettingsVersion,
        ["worldSettingsCode"] = snapshotForSubmission.WorldSettingsCode,
        ["worldSeed"] = snapshotForSubmission.WorldSeed,
        ["wipeGeneration"] = snapshotForSubmission.WipeGeneration,
        ["worldSchemaId"] = snapshotForSubmission.WorldSchemaId,
        ["worldSchemaVersion"] = snapshotForSubmission.WorldSchemaVersion,
        ["worldConfigurationHash"] = snapshotForSubmission.WorldConfigurationHash,
        ["worldConfiguration"] = snapshotForSubmission.WorldConfiguration,
        ["generationSchemaId"] = snapshotForSubmission.GenerationSchemaId,
        ["generationSchemaVersion"] = snapshotForSubmission.GenerationSchemaVersion,
        ["generationConfigurationHash"] = snapshotForSubmission.GenerationConfigurationHash,
        ["generationConfiguration"] = snapshotForSubmission.GenerationConfiguration,
        ["simulationSchemaId"] = snapshotForSubmission.SimulationSchemaId,
        ["simulationSchemaVersion"] = snapshotForSubmission.SimulationSchemaVersion,
        ["simulationConfigurationHash"] = snapshotForSubmission.SimulationConfigurationHash,
        ["simulationConfiguration"] = snapshotForSubmission.SimulationConfiguration,
        ["worldClockCheckpoint"] = snapshotForSubmission.WorldClockCheckpoint
      };
      HttpResponseMessage response = await http.SendAsync(HttpMethod.Post,
        http.WorldPath + "authorityRunLogs", body, ct).ConfigureAwait(false);
      try {
        // Both statuses are treated as a possible existing row for this run id, so a retried
        // create with identical content returns the same receipt.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict || response.StatusCode == System.Net.HttpStatusCode.BadRequest) {
          using (var existingResponse = await http.SendAsync(HttpMethod.Get,
            http.WorldPath + "authorityRunLogs(" + snapshotForSubmission.RunId.ToString("D") + ")", null, ct).ConfigureAwait(false)) {
            // If this GET fails, control falls through and the original error response is read and
            // checked below.
            if (existingResponse.IsSuccessStatusCode) {
              var existingRow = await BusinessCentralHttp.ReadResponseAsync(existingResponse).ConfigureAwait(false);
              // Identical content counts as success, which makes CreateAsync idempotent per run
              // id.
              if (Matches(existingRow, snapshotForSubmission)) {
                return snapshotForSubmission.Receipt;
              }
              throw new InvalidDataException("The server-run id already belongs to a different immutable snapshot.");
            }
          }
        }
        // Even a success response must echo the full identity. A row that differs in any field,
        // including canonical configuration text, is rejected.
        var row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        if (!Matches(row, snapshotForSubmission)) {
          throw new InvalidDataException("Business Central did not confirm the complete server-run identity.");
        }
        return snapshotForSubmission.Receipt;
      } finally {
        // The POST response is disposed on every path, including the early return and all throws.
        // The GET response is disposed by its own using block.
        response?.Dispose();
      }
    }

    /// <summary>
    /// Mirrors the request body field for field and carries the receipt that is returned once the
    /// server confirms the row.
    /// </summary>
    private sealed class NormalizedSnapshot {
      public Guid RunId { get; set; }
      public DateTime StartedAtUtc { get; set; }
      public string SettingsVersion { get; set; } = "";
      public string WorldSettingsCode { get; set; } = "";
      public int WorldSeed { get; set; }
      public int WipeGeneration { get; set; }
      public string WorldSchemaId { get; set; } = "";
      public string WorldSchemaVersion { get; set; } = "";
      public string WorldConfigurationHash { get; set; } = "";
      public string WorldConfiguration { get; set; } = "";
      public string GenerationSchemaId { get; set; } = "";
      public string GenerationSchemaVersion { get; set; } = "";
      public string GenerationConfigurationHash { get; set; } = "";
      public string GenerationConfiguration { get; set; } = "";
      public string SimulationSchemaId { get; set; } = "";
      public string SimulationSchemaVersion { get; set; } = "";
      public string SimulationConfigurationHash { get; set; } = "";
      public string SimulationConfiguration { get; set; } = "";
      public string WorldClockCheckpoint { get; set; } = "";
      public AuthorityRunLogReceipt Receipt { get; set; } = new AuthorityRunLogReceipt();
    }

    /// <summary>
    /// The default configuration limit, used for the world and simulation configuration JSON.
    /// </summary>
    private const int MaxConfigurationCharacters = 65536;
    private const int MaxGenerationConfigurationCharacters = 2097152;
    private const int MaxClockCheckpointCharacters = 2048;
    /// <summary>
    /// Compared against property names reduced to lowercase letters and digits. Any name containing
    /// one of these as a substring is rejected, so "API_Key" and "maxTokenCount" both fail.
    /// </summary>
    private static readonly string[] ForbiddenPropertyNameParts = {
      "password", "secret", "credential", "token", "apikey", "authorization", "connectionstring", "privatekey"
    };
    /// <summary>
    /// Formats for string timestamps echoed by the server. FFFFFFF allows zero to seven fractional
    /// digits, and both a literal Z and a numeric offset are accepted.
    /// </summary>
    private static readonly string[] TimestampFormats = {
      "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
      "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"
    };

    /// <summary>
    /// Checks run in order, and the first failing field throws. The three configuration hashes come
    /// from the canonical text, so key order, whitespace and comments in the input never change the
    /// settings version.
    /// </summary>
    private static NormalizedSnapshot Normalize(AuthorityRunLogSnapshot snapshot) {
      if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
      if (snapshot.RunId == Guid.Empty) {
        throw new ArgumentException("A unique server-run id is required.", nameof(snapshot));
      }
      if (snapshot.StartedAtUtc.Kind != DateTimeKind.Utc) {
        throw new ArgumentException("The run start time must be UTC.", nameof(snapshot));
      }
      if (string.IsNullOrWhiteSpace(snapshot.WorldSettingsCode) ||
          snapshot.WorldSettingsCode.Length > 20) {
        throw new ArgumentException("A world settings code of 1 to 20 characters is required.",
          nameof(snapshot));
      }
      if (snapshot.WipeGeneration < 0) {
        throw new ArgumentOutOfRangeException(nameof(snapshot), "Wipe generation cannot be negative.");
      }
      // Required returns the value untrimmed, so padded text counts toward the length limit and is
      // sent as given.
      string worldSchemaId = Required(snapshot.WorldSchemaId, 100, nameof(snapshot.WorldSchemaId));
      string worldSchemaVersion = Required(snapshot.WorldSchemaVersion, 50, nameof(snapshot.WorldSchemaVersion));
      string generationSchemaId = Required(snapshot.GenerationSchemaId, 100, nameof(snapshot.GenerationSchemaId));
      string generationSchemaVersion = Required(snapshot.GenerationSchemaVersion, 50, nameof(snapshot.GenerationSchemaVersion));
      string simulationSchemaId = Required(snapshot.SimulationSchemaId, 100, nameof(snapshot.SimulationSchemaId));
      string simulationSchemaVersion = Required(snapshot.SimulationSchemaVersion, 50, nameof(snapshot.SimulationSchemaVersion));
      string worldConfiguration = CanonicalConfiguration(
        snapshot.WorldConfigurationJson, nameof(snapshot.WorldConfigurationJson));
      string generationConfiguration = CanonicalConfiguration(
        snapshot.GenerationConfigurationJson, nameof(snapshot.GenerationConfigurationJson),
        MaxGenerationConfigurationCharacters);
      string simulationConfiguration = CanonicalConfiguration(
        snapshot.SimulationConfigurationJson, nameof(snapshot.SimulationConfigurationJson));
      // This check runs before ValidateCheckpoint, so a null or blank value gets this message
      // instead of a base64 error.
      if (string.IsNullOrWhiteSpace(snapshot.WorldClockCheckpoint) ||
          snapshot.WorldClockCheckpoint.Length > MaxClockCheckpointCharacters) {
        throw new ArgumentException("A bounded checkpoint of the restored world clock is required.",
          nameof(snapshot.WorldClockCheckpoint));
      }
      ValidateCheckpoint(snapshot.WorldClockCheckpoint);
      string worldSchemaHash = Hash(worldConfiguration);
      string generationSchemaHash = Hash(generationConfiguration);
      string simulationSchemaHash = Hash(simulationConfiguration);
      // Only the fields that define the settings go into the version source. Canonicalize sorts
      // its keys before hashing, so the settings version is independent of insertion order.
      var versionSource = new JObject {
        ["worldSettingsCode"] = snapshot.WorldSettingsCode,
        ["worldSeed"] = snapshot.WorldSeed,
        ["wipeGeneration"] = snapshot.WipeGeneration,
        ["worldSchemaId"] = worldSchemaId,
        ["worldSchemaVersion"] = worldSchemaVersion,
        ["worldConfigurationHash"] = worldSchemaHash,
        ["generationSchemaId"] = generationSchemaId,
        ["generationSchemaVersion"] = generationSchemaVersion,
        ["generationConfigurationHash"] = generationSchemaHash,
        ["simulationSchemaId"] = simulationSchemaId,
        ["simulationSchemaVersion"] = simulationSchemaVersion,
        ["simulationConfigurationHash"] = simulationSchemaHash
      };
      string settingsVersion = Hash(Canonicalize(versionSource).ToString(Formatting.None));
      var normalized = new NormalizedSnapshot {
        RunId = snapshot.RunId,
        StartedAtUtc = ToBusinessCentralInstant(snapshot.StartedAtUtc),
        SettingsVersion = settingsVersion,
        WorldSettingsCode = snapshot.WorldSettingsCode,
        WorldSeed = snapshot.WorldSeed,
        WipeGeneration = snapshot.WipeGeneration,
        WorldSchemaId = worldSchemaId,
        WorldSchemaVersion = worldSchemaVersion,
        WorldConfigurationHash = worldSchemaHash,
        WorldConfiguration = worldConfiguration,
        GenerationSchemaId = generationSchemaId,
        GenerationSchemaVersion = generationSchemaVersion,
        GenerationConfigurationHash = generationSchemaHash,
        GenerationConfiguration = generationConfiguration,
        SimulationSchemaId = simulationSchemaId,
        SimulationSchemaVersion = simulationSchemaVersion,
        SimulationConfigurationHash = simulationSchemaHash,
        SimulationConfiguration = simulationConfiguration,
        WorldClockCheckpoint = snapshot.WorldClockCheckpoint,
        Receipt = new AuthorityRunLogReceipt {
          ServerRunId = snapshot.RunId,
          SettingsVersion = settingsVersion
        }
      };
      return normalized;
    }

    /// <summary>
    /// Returns compact, key-sorted JSON. For example, { "b": 1, "a": 2 } and {"a":2,"b":1} both
    /// become {"a":2,"b":1} and therefore hash the same.
    /// </summary>
    private static string CanonicalConfiguration(string value, string name, int maxCharacters = MaxConfigurationCharacters) {
      // The length limit applies to the raw input, comments and whitespace included, not to the
      // canonical result.
      if (string.IsNullOrWhiteSpace(value) || value.Length > maxCharacters) {
        throw new ArgumentException(
          $"Configuration must be a nonempty JSON object of at most {maxCharacters} characters.", name);
      }
      JObject token;
      try {
        var settings = new JsonLoadSettings {
          DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
          CommentHandling = CommentHandling.Ignore
        };
        // Date-like strings stay strings, so the canonical text does not depend on the time zone.
        using (var reader = new JsonTextReader(new StringReader(value)) { DateParseHandling = DateParseHandling.None }) {
          // JObject.Load throws a JsonReaderException when the root is an array or a scalar, so
          // only objects get past this point.
          token = JObject.Load(reader, settings);
          // Reading on makes trailing content after the object fail, as it did before.
          while (reader.Read()) { }
        }
      } catch (JsonException ex) {
        // JsonReaderException, including the duplicate-key error, derives from JsonException, so
        // every parse failure surfaces as an ArgumentException for the named property.
        throw new ArgumentException("Configuration must be valid JSON.", name, ex);
      }
      // Runs on the parsed tree before canonicalizing, so nested objects and objects inside arrays
      // are checked too.
      RejectCredentialProperties(token, name);
      return Canonicalize(token).ToString(Formatting.None);
    }

    private static void ValidateCheckpoint(string value) {
      try {
        byte[] bytes = Convert.FromBase64String(value);
        // The round trip rejects any text that decodes but is not in canonical form. For example,
        // "QQ ==" decodes because whitespace is skipped, but it re-encodes as "QQ==" and so fails.
        if (bytes.Length == 0 || Convert.ToBase64String(bytes) != value) {
          // This is caught just below so that empty and non-canonical input produce the same
          // ArgumentException as malformed base64.
          throw new FormatException();
        }
      } catch (FormatException ex) {
        throw new ArgumentException("The restored world-clock checkpoint must be nonempty canonical base64.",
          nameof(value), ex);
      }
    }

    /// <summary>
    /// Only property names are examined, never values, so a secret stored under a harmless key
    /// passes.
    /// </summary>
    private static void RejectCredentialProperties(JToken token, string name) {
      if (token is JObject obj) {
        foreach (JProperty property in obj.Properties()) {
          // Strips separators and case before matching. For example, "Connection-String" becomes
          // "connectionstring" and is rejected.
          var normalized = new string(property.Name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
          if (ForbiddenPropertyNameParts.Any(normalized.Contains)) {
            throw new ArgumentException("Run-log configuration cannot contain credentials or secret material.", name);
          }
          RejectCredentialProperties(property.Value, name);
        }
      } else if (token is JArray array) {
        foreach (JToken child in array) RejectCredentialProperties(child, name);
      }
    }

    /// <summary>
    /// Builds a new tree with object keys sorted by ordinal comparison at every depth. Array order
    /// is kept, and scalars are cloned so the input tree is not shared.
    /// </summary>
    private static JToken Canonicalize(JToken token) {
      if (token is JObject obj) {
        return new JObject(obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal)
          .Select(property => new JProperty(property.Name, Canonicalize(property.Value))));
      }
      if (token is JArray array) return new JArray(array.Select(Canonicalize));
      return token.DeepClone();
    }

    private static string Required(string value, int maxLength, string name) {
      if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength) {
        throw new ArgumentException($"Value must contain 1 to {maxLength} characters.", name);
      }
      return value;
    }

    /// <summary>
    /// Encodes the string as UTF-8, hashes it with SHA-256 and writes the digest as 64 lowercase
    /// hex characters, the format IsSettingsVersion checks.
    /// </summary>
    private static string Hash(string value) {
      using (var sha = SHA256.Create()) {
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value))
          .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
      }
    }

    /// <summary>
    /// Every field must be present with the right JSON type and the exact ordinal value. Only the
    /// run id is parsed, so any GUID spelling Guid.TryParse accepts matches.
    /// </summary>
    private static bool Matches(JObject row, NormalizedSnapshot expected) {
      return row["runId"] is JValue id && id.Type == JTokenType.String && Guid.TryParse((string)id.Value, out Guid rowRunId) &&
        rowRunId == expected.RunId &&
        MatchesStartedAt(row["startedAt"], expected.StartedAtUtc) &&
        SameText(row, "settingsVersion", expected.SettingsVersion) &&
        SameText(row, "worldSettingsCode", expected.WorldSettingsCode) &&
        SameInt(row, "worldSeed", expected.WorldSeed) &&
        SameInt(row, "wipeGeneration", expected.WipeGeneration) &&
        SameText(row, "worldSchemaId", expected.WorldSchemaId) &&
        SameText(row, "worldSchemaVersion", expected.WorldSchemaVersion) &&
        SameText(row, "worldConfigurationHash", expected.WorldConfigurationHash) &&
        SameText(row, "worldConfiguration", expected.WorldConfiguration) &&
        SameText(row, "generationSchemaId", expected.GenerationSchemaId) &&
        SameText(row, "generationSchemaVersion", expected.GenerationSchemaVersion) &&
        SameText(row, "generationConfigurationHash", expected.GenerationConfigurationHash) &&
        SameText(row, "generationConfiguration", expected.GenerationConfiguration) &&
        SameText(row, "simulationSchemaId", expected.SimulationSchemaId) &&
        SameText(row, "simulationSchemaVersion", expected.SimulationSchemaVersion) &&
        SameText(row, "simulationConfigurationHash", expected.SimulationConfigurationHash) &&
        SameText(row, "simulationConfiguration", expected.SimulationConfiguration) &&
        SameText(row, "worldClockCheckpoint", expected.WorldClockCheckpoint);
    }

    /// <summary>
    /// A missing property, a null or a non-string token fails, so a number echoed for a text field
    /// does not match.
    /// </summary>
    private static bool SameText(JObject row, string name, string expected) {
      return row[name] is JValue value && value.Type == JTokenType.String &&
        string.Equals((string)value.Value, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// The integer token is formatted and parsed back as a long. A value outside the long range
    /// fails to parse and is treated as a mismatch.
    /// </summary>
    private static bool SameInt(JObject row, string name, int expected) {
      return row[name] is JValue value && value.Type == JTokenType.Integer &&
        long.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture),
          NumberStyles.Integer, CultureInfo.InvariantCulture, out long actual) &&
        actual == expected;
    }

    private static DateTime ToBusinessCentralInstant(DateTime utc) {
      // 10 ms is 100000 ticks. A tick count ending in 123456789 drops its remainder 56789 and
      // becomes a count ending in 123400000.
      return new DateTime(utc.Ticks - (utc.Ticks % (TimeSpan.TicksPerMillisecond * 10)), DateTimeKind.Utc);
    }

    /// <summary>
    /// Handles a value the JSON reader already turned into a DateTime or DateTimeOffset, as well as
    /// a raw string. Strings are parsed with the formats above and adjusted to UTC.
    /// </summary>
    private static bool MatchesStartedAt(JToken token, DateTime expected) {
      if (!(token is JValue value)) return false;
      DateTimeOffset offset;
      switch (value.Value) {
        // An unspecified kind cannot be placed on the timeline, so it is treated as a mismatch. A
        // Local value is converted using the machine's offset.
        case DateTime dateTime when dateTime.Kind != DateTimeKind.Unspecified:
          offset = new DateTimeOffset(dateTime);
          break;
        case DateTimeOffset directOffset:
          offset = directOffset;
          break;
        case string text when DateTimeOffset.TryParseExact(text, TimestampFormats,
          CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
          out DateTimeOffset parsed):
          offset = parsed;
          break;
        default:
          return false;
      }
      // Expected is already on a 10 ms boundary, so this millisecond truncation leaves it
      // unchanged. The stored instant must then equal it tick for tick.
      long expectedTicks = expected.Ticks - (expected.Ticks % TimeSpan.TicksPerMillisecond);
      return offset.UtcDateTime.Ticks == expectedTicks;
    }

    public void Dispose() => http.Dispose();
  }

  /// <summary>Server-authoritative, optimistic authoring document.</summary>
  public sealed class SettingDocumentRecord {
    public string Id { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public int Revision { get; set; }
    public string ChangedBy { get; set; } = "";
    public string ETag { get; set; } = "";
  }
}
