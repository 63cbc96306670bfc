/*
 * Turns an untrusted client payload of newline-separated key=value lines into a bounded KPI report
 * and serializes it to JSON for Business Central. Decode caps raw bytes and yields only whole
 * lines, Parse reads each line into a property through Cut, Num or OptionalNum, and ToJson writes
 * the fixed fields plus whichever optional fields were supplied. Unknown keys are ignored and
 * missing keys keep their defaults, so the key set can differ between clients without failing.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority;

/// <summary>
/// Validated client runtime KPI batch. Every field is bounded before it can reach Business
/// Central because clients are untrusted and the network samples may contain noisy spikes.
/// </summary>
public sealed class ClientKpiReport
{
	public const int MaxPayloadChars = 4096;
	public const int MaxDiagnosticChars = 1000;
	/// <summary>
	/// 315,360,000 seconds is 3650 days of 86,400 seconds.
	/// </summary>
	public const double MaxUptimeSeconds = 315_360_000;

	public Guid Id { get; set; } = Guid.NewGuid();
	public string PlayerName { get; set; } = "";
	public DateTime ReportedAtUtc { get; set; } = DateTime.UtcNow;
	public string ClientVersion { get; set; } = "";
	public int NetcodeVersion { get; set; }
	public string Platform { get; set; } = "";
	public double WindowSeconds { get; set; }
	public double FpsAvg { get; set; }
	public double FrameAvgMs { get; set; }
	public double FrameP95Ms { get; set; }
	public double FrameMaxMs { get; set; }
	public double GcAllocKbPerFrame { get; set; }
	public double ManagedMemoryMb { get; set; }
	public double ProcessMemoryMb { get; set; }
	public int SystemMemoryMb { get; set; }
	public string ProcessorType { get; set; } = "";
	public int ProcessorCount { get; set; }
	public int ProcessorMhz { get; set; }
	public string GraphicsDevice { get; set; } = "";
	public int GraphicsMemoryMb { get; set; }
	public string OperatingSystem { get; set; } = "";
	public string Resolution { get; set; } = "";
	public string QualityLevel { get; set; } = "";
	public string Sections { get; set; } = "";
	public double? FrameP50Ms { get; set; }
	public double? FrameP99Ms { get; set; }
	public double? ClientUptimeSeconds { get; set; }
	public string InputSummary { get; set; } = "";
	public string SpikeContext { get; set; } = "";

	/// <summary>Read only the current immutable key/value contract, never an unbounded body.</summary>
	public static string Decode(byte[] data)
	{
		// The cap is counted in bytes, so decoding at most MaxPayloadChars bytes yields at most
		// that many chars.
		if (data.Length <= MaxPayloadChars) return Encoding.UTF8.GetString(data);
		var text = Encoding.UTF8.GetString(data, 0, MaxPayloadChars);
		// Cutting at the last newline drops the trailing partial line, along with any multi-byte
		// character split by the byte cap. With no newline in the first 4096 bytes, nothing is
		// kept.
		var cut = text.LastIndexOf('\n');
		return cut < 0 ? "" : text.Substring(0, cut + 1);
	}

	/// <summary>Parse at most MaxPayloadChars, defaulting missing/unknown fields so an older
	/// or newer client remains compatible, then clamp every value to its allowed range.</summary>
	public static ClientKpiReport Parse(string playerName, string payload, DateTime reportedAtUtc)
	{
		var r = new ClientKpiReport
		{
			PlayerName = Cut(playerName, 50),
			ReportedAtUtc = reportedAtUtc
		};
		if (payload.Length > MaxPayloadChars)
		{
			// The search runs backward from index 4095, so the kept text ends on a newline and
			// fits the cap. Text from Decode is already within it.
			var cut = payload.LastIndexOf('\n', MaxPayloadChars - 1);
			payload = cut < 0 ? "" : payload.Substring(0, cut + 1);
		}
		foreach (var line in payload.Split('\n'))
		{
			var eq = line.IndexOf('=');
			// This skips lines without '=' and lines whose key is empty. The value is everything
			// after the first '=', so "a=b=c" gives the value "b=c".
			if (eq <= 0) continue;
			var key = line.Substring(0, eq).Trim();
			var value = line.Substring(eq + 1).Trim();
			// A repeated key overwrites the earlier value, and an unrecognized key leaves the
			// report unchanged.
			switch (key)
			{
				case "clientVersion": r.ClientVersion = Cut(value, 30); break;
				// Clamping before the cast keeps it inside int range. The fraction is truncated,
				// so "3.9" becomes 3.
				case "netcode": r.NetcodeVersion = (int)Num(value, 0, 2147483647); break;
				case "platform": r.Platform = Cut(value, 30); break;
				case "window": r.WindowSeconds = Num(value, 0, 86400); break;
				case "fps": r.FpsAvg = Num(value, 0, 10000); break;
				case "frameAvgMs": r.FrameAvgMs = Num(value, 0, 600000); break;
				case "frameP95Ms": r.FrameP95Ms = Num(value, 0, 600000); break;
				case "frameMaxMs": r.FrameMaxMs = Num(value, 0, 600000); break;
				case "gcAllocKb": r.GcAllocKbPerFrame = Num(value, 0, 10000000); break;
				case "managedMb": r.ManagedMemoryMb = Num(value, 0, 10000000); break;
				case "processMb": r.ProcessMemoryMb = Num(value, 0, 10000000); break;
				case "systemMb": r.SystemMemoryMb = (int)Num(value, 0, 2147483647); break;
				case "cpu": r.ProcessorType = Cut(value, 100); break;
				case "cores": r.ProcessorCount = (int)Num(value, 0, 100000); break;
				case "cpuMhz": r.ProcessorMhz = (int)Num(value, 0, 1000000); break;
				case "gpu": r.GraphicsDevice = Cut(value, 100); break;
				case "gpuMb": r.GraphicsMemoryMb = (int)Num(value, 0, 2147483647); break;
				case "os": r.OperatingSystem = Cut(value, 100); break;
				case "resolution": r.Resolution = Cut(value, 20); break;
				case "quality": r.QualityLevel = Cut(value, 30); break;
				case "sections": r.Sections = Cut(value, 250); break;
				// Optional fields stay null when absent or unparsable, unlike Num fields, which
				// fall back to 0.
				case "frameP50Ms": r.FrameP50Ms = OptionalNum(value, 0, 600000); break;
				case "frameP99Ms": r.FrameP99Ms = OptionalNum(value, 0, 600000); break;
				case "clientUptimeSeconds": r.ClientUptimeSeconds = OptionalNum(value, 0, MaxUptimeSeconds); break;
				case "inputSummary": r.InputSummary = Cut(value, MaxDiagnosticChars); break;
				case "spikeContext": r.SpikeContext = Cut(value, MaxDiagnosticChars); break;
			}
		}
		return r;
	}

	/// <summary>Business Central serialization with its published NUMBER fields. Optional KPI
	/// fields are omitted when absent so old reports retain their original schema semantics.</summary>
	public JObject ToJson()
	{
		var o = BaseJson();
		// Optional numbers are written only when present. Like the base fields, they are rounded,
		// for example 12.345 to 12.35 at two places and 12.34 to 12.3 at one.
		if (FrameP50Ms.HasValue) o["frameP50Ms"] = Math.Round(FrameP50Ms.Value, 2);
		if (FrameP99Ms.HasValue) o["frameP99Ms"] = Math.Round(FrameP99Ms.Value, 2);
		if (ClientUptimeSeconds.HasValue) o["clientUptimeSeconds"] = Math.Round(ClientUptimeSeconds.Value, 1);
		// Empty text is treated as absent, so an empty value after Cut is also omitted.
		if (InputSummary.Length > 0) o["inputSummary"] = InputSummary;
		if (SpikeContext.Length > 0) o["spikeContext"] = SpikeContext;
		return o;
	}

	private JObject BaseJson() => new JObject
	{
		["id"] = Id.ToString("D"),
		["playerName"] = PlayerName,
		["reportedAt"] = DateTime.SpecifyKind(ReportedAtUtc, DateTimeKind.Utc)
			.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
		["clientVersion"] = ClientVersion,
		["netcodeVersion"] = NetcodeVersion,
		["platform"] = Platform,
		["windowSeconds"] = Math.Round(WindowSeconds, 1),
		["fpsAvg"] = Math.Round(FpsAvg, 1),
		["frameAvgMs"] = Math.Round(FrameAvgMs, 2),
		["frameP95Ms"] = Math.Round(FrameP95Ms, 2),
		["frameMaxMs"] = Math.Round(FrameMaxMs, 2),
		["gcAllocKbPerFrame"] = Math.Round(GcAllocKbPerFrame, 1),
		["managedMemoryMb"] = Math.Round(ManagedMemoryMb, 1),
		["processMemoryMb"] = Math.Round(ProcessMemoryMb, 1),
		["systemMemoryMb"] = SystemMemoryMb,
		["processorType"] = ProcessorType,
		["processorCount"] = ProcessorCount,
		["processorMhz"] = ProcessorMhz,
		["graphicsDevice"] = GraphicsDevice,
		["graphicsMemoryMb"] = GraphicsMemoryMb,
		["operatingSystem"] = OperatingSystem,
		["resolution"] = Resolution,
		["qualityLevel"] = QualityLevel,
		["sections"] = Sections
	};

	private static string Cut(string value, int max)
	{
		// Control characters, including tabs, become spaces, and output stops at max UTF-16 chars,
		// so Cut("a\tbc", 2) gives "a ".
		var sb = new StringBuilder(Math.Min(value.Length, max));
		foreach (var ch in value)
		{
			if (sb.Length >= max) break;
			sb.Append(char.IsControl(ch) ? ' ' : ch);
		}
		return sb.ToString();
	}

	private static double? OptionalNum(string value, double min, double max)
	{
		// Invariant culture with NumberStyles.Float accepts a sign, a '.' decimal point and an
		// exponent, but not thousands separators.
		if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ||
			double.IsNaN(n) || double.IsInfinity(n)) return null;
		return Math.Max(min, Math.Min(max, n));
	}

	private static double Num(string value, double min, double max)
	{
		// Unparsable, NaN or infinite input yields 0, and other values are clamped. For fps, "-5"
		// becomes 0 and "1e9" becomes 10000.
		if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ||
			double.IsNaN(n) || double.IsInfinity(n)) return 0;
		return Math.Max(min, Math.Min(max, n));
	}
}
