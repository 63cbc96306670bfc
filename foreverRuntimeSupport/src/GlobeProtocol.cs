/*
 * GlobeMarker and GlobeSnapshot carry one world-map reply, and GlobeProtocol writes it to bytes
 * and reads it back with BinaryWriter and BinaryReader. Decode mirrors Encode field by field. It
 * checks the same limits, turns truncated or badly encoded input into InvalidDataException, and
 * refuses bytes left over at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>A point on the globe: a settlement or a player, by its world direction.</summary>
public sealed class GlobeMarker
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public bool Settlement { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// One world-map reply. Terrain is empty or a whole 512 x 256 RGB24 raster; Error names why
/// terrain or markers are missing ("preparing", "terrain_failed", ...).
/// </summary>
public sealed class GlobeSnapshot
{
    public byte[] Terrain { get; set; } = Array.Empty<byte>();
    public List<GlobeMarker> Markers { get; set; } = new List<GlobeMarker>();
    public string? Error { get; set; }
}

/// <summary>
/// Binary form of a snapshot: terrain length and bytes, marker count and markers (x, y, z,
/// settlement flag, name), error text. Anything over the limits is refused both ways with
/// InvalidDataException.
/// </summary>
public static class GlobeProtocol
{
    /// <summary>
    /// One RGB24 raster of 512 x 256 pixels is 393,216 bytes.
    /// </summary>
    public const int TerrainBytes = 512 * 256 * 3;
    public const int MaxMarkers = 4096;
    /// <summary>
    /// The limit counts string characters, not encoded bytes.
    /// </summary>
    public const int MaxText = 64;

    public static byte[] Encode(GlobeSnapshot snapshot)
    {
        // A null terrain or error is written as empty.
        byte[] terrain = snapshot.Terrain ?? Array.Empty<byte>();
        string error = snapshot.Error ?? "";
        if (terrain.Length != 0 && terrain.Length != TerrainBytes) throw new InvalidDataException("Globe terrain must be " + TerrainBytes + " bytes.");
        if (snapshot.Markers.Count > MaxMarkers) throw new InvalidDataException("Too many globe markers.");
        if (error.Length > MaxText) throw new InvalidDataException("Globe error text too long.");
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed and flushed, so ToArray
        // below sees every byte.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(terrain.Length);
            writer.Write(terrain);
            writer.Write(snapshot.Markers.Count);
            foreach (GlobeMarker marker in snapshot.Markers)
            {
                if ((marker.Name ?? "").Length > MaxText) throw new InvalidDataException("Globe marker name too long.");
                writer.Write(marker.X); writer.Write(marker.Y); writer.Write(marker.Z);
                writer.Write(marker.Settlement);
                // BinaryWriter writes a string as a length prefix followed by UTF-8 bytes, which
                // ReadString in Text reads back.
                writer.Write(marker.Name ?? "");
            }
            writer.Write(error);
        }
        return stream.ToArray();
    }

    public static GlobeSnapshot Decode(byte[] payload)
    {
        // The throwing UTF-8 decoder raises DecoderFallbackException on invalid bytes, which the
        // catch below reports as truncation.
        using var reader = new BinaryReader(new MemoryStream(payload), new UTF8Encoding(false, true));
        try
        {
            int length = reader.ReadInt32();
            if (length != 0 && length != TerrainBytes) throw new InvalidDataException("Invalid globe terrain length.");
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length is compared again on the next check.
            var snapshot = new GlobeSnapshot { Terrain = reader.ReadBytes(length) };
            int count = reader.ReadInt32();
            if (snapshot.Terrain.Length != length || count < 0 || count > MaxMarkers) throw new InvalidDataException("Invalid globe snapshot.");
            for (int i = 0; i < count; i++)
                snapshot.Markers.Add(new GlobeMarker
                {
                    X = reader.ReadDouble(), Y = reader.ReadDouble(), Z = reader.ReadDouble(), Settlement = reader.ReadBoolean(), Name = Text(reader)
                });
            string error = Text(reader);
            // Empty error text decodes as null, so an Error of null and an Error of "" encode the
            // same.
            snapshot.Error = error.Length == 0 ? null : error;
            // Any bytes after the error text make the payload invalid.
            if (reader.BaseStream.Position != payload.Length) throw new InvalidDataException("Trailing bytes after the globe snapshot.");
            return snapshot;
        }
        catch (Exception e) when (e is EndOfStreamException || e is DecoderFallbackException)
        {
            throw new InvalidDataException("Truncated globe snapshot.", e);
        }
    }

    static string Text(BinaryReader reader)
    {
        string text = reader.ReadString();
        // Every name and the error text are held to MaxText on reading, as Encode does on writing.
        if (text.Length > MaxText) throw new InvalidDataException("Globe text too long.");
        return text;
    }
}
