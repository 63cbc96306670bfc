/*
 * Holds the permission names the client has been granted, replaced all at once from a
 * newline-separated UTF-8 payload or emptied by Clear, with case-insensitive lookups and a Version
 * counter that rises on every change.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class ClientPermissions {
  public const string WorldGeo = "world.geo";
  public const string WeatherControl = "cmd.weather";
  public const string WorldWaterInspect = "world.water.inspect";
  public const string GoapUi = "ui.goap";
  public const string ServerPerfUi = "ui.perf.server";
  public const string BuildingRemove = "world.building.remove";
  public const string Bots = "cmd.bots";

  /// <summary>
  /// Apply and Clear publish a new set instead of changing this one, so a caller still holding the
  /// old reference from All keeps an unchanged set.
  /// </summary>
  static volatile HashSet<string> granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

  public static int Version { get; private set; }
  public static bool Has(string permission) => granted.Contains(permission);
  public static IReadOnlyCollection<string> All => granted;

  public static void Apply(byte[] payload) {
    var text = payload == null ? "" : Encoding.UTF8.GetString(payload);
    // Empty lines are dropped and case-only duplicates collapse: "a\n\nA\n" yields one entry, and
    // a null payload yields an empty set.
    granted = new HashSet<string>(text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    Version++;
  }

  public static void Clear() {
    granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    Version++;
  }
}
