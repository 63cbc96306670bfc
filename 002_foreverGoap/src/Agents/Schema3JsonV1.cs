/*
 * Reads and writes definition JSON so that hashes and numbers come out the same on every machine.
 * A Locations index maps the reader's line and column back to offsets in the raw text. That lets
 * ExtractRootParts cut out the constructionModules and policy objects exactly as written, and lets
 * number tokens be recovered as their original digits. PortableSchema3NumberV1 turns those digits
 * into doubles with exact big-integer rounding, and writes doubles back as shortest round-trip
 * text. HashConstructionCatalog re-emits a catalog compactly without contentHash and hashes it,
 * while RestorePolicyNumbers and SerializeDefinition apply the portable number rules on the way in
 * and out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace forever.Goap.Agents;

internal static partial class Schema3JsonV1
    {
    /// <summary>
    /// Raw text of the root's constructionModules and policy objects as ExtractRootParts found
    /// them. Each field stays null when that property is absent or its value is not an object.
    /// </summary>
    internal sealed class RawParts
    {
        public string Construction;
        public string Policy;
    }

    /// <summary>
    /// Maps a reader's 1-based line number and column to a character offset in the original text.
    /// </summary>
    private sealed class Locations
    {
        private readonly string text;
        private readonly List<int> starts = new() { 0 };
        public Locations(string text)
        {
            this.text = text;
            for (int index = 0; index < text.Length; index++)
            {
                // A \r\n pair counts as one line break, and a lone \r or \n counts as one each, so
                // offsets still line up after mixed line endings.
                if (text[index] == '\r')
                {
                    if (index + 1 < text.Length && text[index + 1] == '\n') index += 1;
                    starts.Add(index + 1);
                }
                else if (text[index] == '\n') starts.Add(index + 1);
            }
        }

        /// <summary>
        /// Returns the offset just after the current token; ExtractRootParts relies on this by
        /// taking End minus 1 as the position of an opening brace. It throws when the line is out
        /// of range or the column runs past the text.
        /// </summary>
        public int End(JsonTextReader reader)
        {
            int line = reader.LineNumber - 1;
            if (line < 0 || line >= starts.Count) throw new JsonReaderException("Invalid JSON token position.");
            int offset = starts[line] + reader.LinePosition;
            if (offset < starts[line] || offset > text.Length) throw new JsonReaderException("Invalid JSON token position.");
            return offset;
        }

        /// <summary>
        /// Walks back from the token's end over characters that are neither whitespace nor JSON
        /// punctuation, and returns the number as spelled in the source. For {"a": 1.50} it yields
        /// "1.50", not the 1.5 the reader parsed. An empty span throws.
        /// </summary>
        public string Number(JsonTextReader reader)
        {
            int end = End(reader);
            int start = end;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && ",[]{}:/".IndexOf(text[start - 1]) < 0) start -= 1;
            if (start==end) throw new JsonReaderException("Missing JSON number.");
            return text.Substring(start, end - start);
        }
    }

    internal static partial class PortableSchema3NumberV1
    {
            /// <summary>
            /// Masks on the IEEE 754 double layout. MaximumFinite + 1 is the infinity bit pattern,
            /// which the code below returns on overflow.
            /// </summary>
            private const ulong SignMask = 0x8000_0000_0000_0000UL;
            private const ulong FractionMask = 0x000f_ffff_ffff_ffffUL;
            private const ulong MaximumFinite = 0x7fef_ffff_ffff_ffffUL;
            /// <summary>
            /// Parse keeps at most this many significant digits. Digits beyond the limit only feed
            /// the discardedNonzero flag used when rounding.
            /// </summary>
            private const int MaximumSignificantDigits = 2048;
            private static readonly BigInteger Denominator = BigInteger.One << 1074;
            private static readonly BigInteger[] Powers = CreatePowers();

            private static BigInteger[] CreatePowers()
            {
                    // Caches the powers 10^0 through 10^512. Pow10 computes larger powers on
                    // demand and rejects exponents outside 0 to 2372.
                    var powers = new BigInteger[513];
                    powers[0] = BigInteger.One;
                    for (int i = 1; i < powers.Length; i += 1) powers[i] = powers[i - 1] * 10;
                    return powers;
            }

            private static BigInteger Pow10(int exponent)
            {
                    if (exponent < 0 || exponent > 2372) throw new ArgumentException("definition_number_invalid");
                    return exponent < Powers.Length ? Powers[exponent] : BigInteger.Pow(10, exponent);
            }

            /// <summary>
            /// Converts JSON number text to the nearest double with ties to even, using exact
            /// integer arithmetic so the result does not depend on the platform's parser. It
            /// accepts only strict JSON grammar and otherwise throws ArgumentException with
            /// definition_number_invalid.
            /// </summary>
            internal static double Parse(string text)
            {
                    if (string.IsNullOrEmpty(text)) throw new ArgumentException("definition_number_invalid");
                    int cursor = 0;
                    bool negative = text[cursor] == '-';
                    // A lone "-" is rejected here, and cursor now points past the sign.
                    if (negative && ++cursor==text.Length) throw new ArgumentException("definition_number_invalid");
                    var digits = new StringBuilder(Math.Min(text.Length, MaximumSignificantDigits));
                    int significantCount = 0;
                    bool sawNonzero = false;
                    bool discardedNonzero = false;
                    // Zeros before the first nonzero digit, including those just after the decimal
                    // point, are skipped. Every later digit still counts toward significantCount
                    // even once the buffer is full.
                    void Digit(char digit)
                    {
                            if (!sawNonzero && digit=='0') return;
                            sawNonzero = true;
                            significantCount++;
                            if (digits.Length < MaximumSignificantDigits) digits.Append(digit);
                            else if (digit != '0') discardedNonzero = true;
                    }
                    int integerStart = cursor;
                    while (cursor < text.Length && text[cursor] >= '0' && text[cursor] <= '9') Digit(text[cursor++]);
                    // Requires at least one integer digit and forbids leading zeros: "0" and "0.5"
                    // pass, while ".5", "01" and "-" fail.
                    if (cursor==integerStart || cursor > integerStart + 1 && text[integerStart]=='0') throw new ArgumentException("definition_number_invalid");
                    int scale = 0;
                    if (cursor < text.Length && text[cursor]=='.')
                    {
                            int fractionStart = ++cursor;
                            while (cursor < text.Length && text[cursor] >= '0' && text[cursor] <= '9') Digit(text[cursor++]);
                            if (cursor==fractionStart) throw new ArgumentException("definition_number_invalid");
                            // scale is the number of fraction digits, so "1.25" gives a scale of
                            // 2.
                            scale = cursor - fractionStart;
                    }
                    long exponent = 0;
                    // Capping the exponent keeps a huge exponent from overflowing long. Because
                    // significantCount and scale are at most text.Length, a capped exponent
                    // already puts decimalExponent above 308 or below -324.
                    long exponentLimit = text.Length + 4_000L;
                    if (cursor < text.Length && (text[cursor]=='e' || text[cursor]=='E'))
                    {
                            cursor++;
                            bool negativeExponent = cursor < text.Length && text[cursor]=='-';
                            if (cursor < text.Length && (text[cursor]=='-' || text[cursor]=='+')) cursor++;
                            int exponentStart = cursor;
                            while (cursor < text.Length && text[cursor] >= '0' && text[cursor] <= '9')
                                    exponent = Math.Min(exponentLimit, exponent * 10 + text[cursor++] - '0');
                            if (cursor==exponentStart) throw new ArgumentException("definition_number_invalid");
                            if (negativeExponent) exponent = -exponent;
                    }
                    if (cursor != text.Length) throw new ArgumentException("definition_number_invalid");
                    ulong sign = negative ? SignMask : 0;
                    // With no nonzero digit the value is zero with its sign kept, so "-0.0" gives
                    // negative zero.
                    if (!sawNonzero) return FromBits(sign);
                    // This is the power of ten of the leading digit. For "123.45e1" there are 5
                    // significant digits, scale 2 and exponent 1, so 5 - 1 + 1 - 2 = 3, which
                    // matches 1234.5.
                    long decimalExponent = significantCount - 1L + exponent - scale;
                    // Values clearly above the double range become infinity, and values clearly
                    // below it become signed zero, before any big-integer work.
                    if (decimalExponent > 308) return FromBits(sign | MaximumFinite + 1);
                    if (decimalExponent < -324) return FromBits(sign);
                    // Gives the power of ten to apply to the retained digits. For "0.0012" the
                    // digits are "12" and this is 0 - 4 + 2 - 2 = -4, so the value is 12 / 10^4.
                    int decimalPlaces = checked((int)(exponent - scale + significantCount - digits.Length));
                    BigInteger numerator = BigInteger.Parse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture);
                    BigInteger denominator = BigInteger.One;
                    if (decimalPlaces >= 0) numerator *= Pow10(decimalPlaces);
                    else denominator = Pow10(-decimalPlaces);
                    // Estimates floor(log2(numerator / denominator)) from bit lengths, then lowers
                    // it by one when the estimate overshoots. For 4 / 3 the estimate is 3 - 2 = 1,
                    // and since 4 < 3 << 1 it becomes 0.
                    int binaryExponent = BitLength(numerator) - BitLength(denominator);
                    if (binaryExponent >= 0) { if (numerator < denominator << binaryExponent) binaryExponent -= 1; }
                    else if (numerator << -binaryExponent < denominator) binaryExponent -= 1;
                    if (binaryExponent > 1023) return FromBits(sign | MaximumFinite + 1);
                    // In the subnormal range, the value times 2^1074, rounded, is the bit pattern
                    // itself. A result that rounds up to 2^52 lands exactly on the smallest normal
                    // double.
                    if (binaryExponent < -1022) return FromBits(sign | (ulong)Round(numerator << 1074, denominator, discardedNonzero));
                    // Scales so the quotient falls in [2^52, 2^53), a 53-bit significand, and
                    // rounds it.
                    int bias = 52 - binaryExponent;
                    BigInteger units = bias >= 0 ? Round(numerator << bias, denominator, discardedNonzero)
                            : Round(numerator, denominator << -bias, discardedNonzero);
                    // Rounding up to 2^53 moves the value into the next binade, and that step can
                    // itself overflow to infinity.
                    if (units == BigInteger.One << 53) { units >>= 1; binaryExponent += 1; if (binaryExponent > 1023) return FromBits(sign | MaximumFinite + 1); }
                    // The implicit leading bit is masked off and the exponent is stored with its
                    // 1023 bias.
                    return FromBits(sign | (ulong)(binaryExponent + 1023) << 52 | ((ulong)units & FractionMask));
            }

            /// <summary>
            /// True when candidate * 10^scale lies inside (lower, upper), with everything compared
            /// in units of 2^-1075; the ends count only when inclusive. For a negative scale the
            /// power of ten moves onto the bounds, so every operand stays an integer.
            /// </summary>
            private static bool InRange(BigInteger candidate, int scale, BigInteger lower, BigInteger upper, bool inclusive)
            {
                    if (candidate <= 0) return false;
                    BigInteger value;
                    if (scale >= 0) value = candidate * Pow10(scale) << 1075;
                    else { value = candidate << 1075; lower *= Pow10(-scale); upper *= Pow10(-scale); }
                    return (value > lower || inclusive && value==lower) && (value < upper || inclusive && value==upper);
            }

            /// <summary>
            /// Gives a non-negative double as an integer count of 2^-1074. Subnormals use the
            /// fraction directly, while normals add the implicit bit and shift; 1.0 gives 2^52
            /// &lt;&lt; 1022 = 2^1074.
            /// </summary>
            private static BigInteger Units(ulong bits)
            {
                    int exponent = (int)(bits >> 52);
                    ulong fraction = bits & FractionMask;
                    return exponent == 0 ? new BigInteger(fraction)
                            : new BigInteger(0x0010_0000_0000_0000UL | fraction) << (exponent - 1);
            }

            /// <summary>
            /// Integer division rounded to nearest, ties to even. discardedNonzero turns a tie into
            /// a round-up, since the dropped digits made the true value larger. So 5 / 2 stays 2
            /// and 7 / 2 becomes 4.
            /// </summary>
            private static BigInteger Round(BigInteger numerator, BigInteger denominator, bool discardedNonzero)
            {
                    var quotient = BigInteger.DivRem(numerator, denominator, out var remainder);
                    int comparison = (2 * remainder).CompareTo(denominator);
                    if (comparison > 0 || comparison==0 && (discardedNonzero || !quotient.IsEven)) quotient += 1;
                    return quotient;
            }

            /// <summary>
            /// Counts the bits of a positive value from its little-endian bytes, after dropping a
            /// high zero sign byte. 255 is stored as FF 00 and gives 8.
            /// </summary>
            private static int BitLength(BigInteger number)
            {
                    byte[] bytes = number.ToByteArray();
                    int length = bytes.Length - 1;
                    while (length > 0 && bytes[length]==0) length -= 1;
                    byte high = bytes[length];
                    int bits = length * 8;
                    while (high != 0) { high >>= 1; bits += 1; }
                    return bits;
            }

            private static double FromBits(ulong bits) => BitConverter.Int64BitsToDouble((long)bits);

            /// <summary>
            /// Writes the shortest decimal that Parse reads back to the same bits, found with exact
            /// integer arithmetic so every machine writes the same text. Fixed notation is used for
            /// decimal exponents from -4 to 16 and always carries a fraction ("4.0"); beyond that
            /// the form is "1.5E+20" or "1E-07". Non-finite values have no JSON form and throw.
            /// </summary>
            internal static string Format(double value)
            {
                    if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("definition_number_invalid");
                    ulong bits = (ulong)BitConverter.DoubleToInt64Bits(value);
                    string sign = (bits & SignMask) != 0 ? "-" : "";
                    bits &= ~SignMask;
                    if (bits == 0) return sign + "0.0";
                    // The value is units / 2^1074. Its rounding interval, in units of 2^-1075, spans
                    // half a step each side, where a step is the gap to the next double; below a
                    // power of two the lower gap is half as wide. Ties round to an even fraction.
                    BigInteger units = Units(bits);
                    // step is half the gap to the next double, in units of 2^-1075. Biased
                    // exponents 0 and 1 share the subnormal spacing, so both use 1.
                    int biased = (int)(bits >> 52);
                    BigInteger step = biased <= 1 ? BigInteger.One : BigInteger.One << (biased - 1);
                    BigInteger upper = 2 * units + step;
                    BigInteger lower = 2 * units - ((bits & FractionMask) == 0 && biased > 1 ? step / 2 : step);
                    // When the last bit is even, a decimal exactly on the interval edge still
                    // parses back to this value under ties-to-even, so the edges are allowed.
                    bool inclusive = (bits & 1) == 0;
                    // The decimal exponent of the leading digit: 10^exponent <= value < 10^(exponent + 1).
                    int exponent = (int)Math.Floor(Math.Log10(value < 0 ? -value : value));
                    while (AtLeastPower(units, exponent + 1)) exponent += 1;
                    while (!AtLeastPower(units, exponent)) exponent -= 1;
                    // Tries 1, 2, 3 and more significant digits. scale makes candidate * 10^scale
                    // have count digits, so the first candidate in range is the shortest. For 0.1
                    // the first pass has scale -1, nearest rounds to 1, and "0.1" is returned.
                    for (int count = 1; ; count += 1)
                    {
                            int scale = exponent - count + 1;
                            BigInteger numerator = scale <= 0 ? units * Pow10(-scale) : units;
                            BigInteger denominator = scale <= 0 ? BigInteger.One << 1074 : (BigInteger.One << 1074) * Pow10(scale);
                            BigInteger nearest = Round(numerator, denominator, false);
                            // The nearest candidate first, then its neighbours; an asymmetric
                            // interval can hold a neighbour but not the nearest.
                            foreach (BigInteger candidate in new[] { nearest, nearest - 1, nearest + 1 })
                                    if (InRange(candidate, scale, lower, upper, inclusive)) return sign + Text(candidate, scale);
                    }
            }

            /// <summary>
            /// Tests value &gt;= 10^exponent exactly by comparing in units of 2^-1074, which
            /// corrects the floating-point Log10 estimate above.
            /// </summary>
            private static bool AtLeastPower(BigInteger units, int exponent) =>
                    exponent >= 0 ? units >= Pow10(exponent) << 1074 : units * Pow10(-exponent) >= BigInteger.One << 1074;

            /// <summary>
            /// Moves trailing zeros of the digits into the scale, then picks a layout. Candidate
            /// 1234 with scale -2 gives "12.34", and 40 with scale -1 becomes "4.0". Exponents are
            /// printed with at least two digits.
            /// </summary>
            private static string Text(BigInteger candidate, int scale)
            {
                    string digits = candidate.ToString(CultureInfo.InvariantCulture);
                    int trimmed = digits.Length;
                    while (trimmed > 1 && digits[trimmed - 1] == '0') trimmed -= 1;
                    scale += digits.Length - trimmed;
                    digits = digits.Substring(0, trimmed);
                    int exponent = scale + digits.Length - 1;
                    if (exponent >= 17 || exponent < -4)
                            return digits.Substring(0, 1) + (digits.Length > 1 ? "." + digits.Substring(1) : "") + "E"
                                    + (exponent < 0 ? "-" : "+") + Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
                    if (exponent < 0) return "0." + new string('0', -exponent - 1) + digits;
                    if (digits.Length <= exponent + 1) return digits + new string('0', exponent + 1 - digits.Length) + ".0";
                    return digits.Substring(0, exponent + 1) + "." + digits.Substring(exponent + 1);
            }
    }

    /// <summary>
    /// Scans the root for depth-1 properties named constructionModules and policy. Each object
    /// value is copied as a verbatim slice from its opening brace to just past its closing one, so
    /// spacing, comments and number spelling survive. Non-object values are passed over, and a
    /// repeated name keeps the last object.
    /// </summary>
    internal static RawParts ExtractRootParts(string text)
    {
            var result = new RawParts();
            var locations = new Locations(text);
            using var reader = Reader(text);
            while (reader.Read())
            {
                    if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1) continue;
                    string name = (string)reader.Value;
                    if (name != "constructionModules" && name != "policy") continue;
                    if (!ReadValue(reader)) throw new JsonReaderException("Missing definition value.");
                    if (reader.TokenType != JsonToken.StartObject) continue;
                    // End points just past the '{', so one position back is the brace itself.
                    int start = locations.End(reader) - 1;
                    // Skip on a StartObject advances the reader to the matching EndObject, whose
                    // End is the slice's end.
                    reader.Skip();
                    if (reader.TokenType != JsonToken.EndObject) throw new JsonReaderException("Unterminated definition object.");
                    int end = locations.End(reader);
                    string part = text.Substring(start, end - start);
                    if (name == "constructionModules") result.Construction = part;
                    else result.Policy = part;
            }
            return result;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the catalog after a canonical rewrite. Comments and
    /// whitespace are dropped, the top-level contentHash is removed, strings are re-escaped by the
    /// writer, and numbers are copied as their source text. The hash therefore ignores formatting
    /// and does not cover the hash stored beside it.
    /// </summary>
    internal static string HashConstructionCatalog(string text)
    {
            var locations = new Locations(text);
            using var reader = Reader(text);
            using var buffer = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = Writer(buffer);
            bool rootSeen = false;
            while (reader.Read())
            {
                    if (reader.TokenType == JsonToken.Comment) continue;
                    if (!rootSeen)
                    {
                            // The first non-comment token must open the root object. Empty text or
                            // a root array fails with construction_catalog_schema_invalid.
                            if (reader.TokenType != JsonToken.StartObject || reader.Depth != 0)
                                    throw new ArgumentException("construction_catalog_schema_invalid");
                            rootSeen = true;
                    }
                    if (reader.TokenType == JsonToken.PropertyName && reader.Depth == 1
                            && (string)reader.Value == "contentHash")
                    {
                            // Skips the whole contentHash value, whatever its type, so neither its
                            // name nor its value reaches the writer.
                            if (!ReadValue(reader)) throw new JsonReaderException("Missing catalog hash.");
                            reader.Skip();
                            continue;
                    }
                    switch (reader.TokenType)
                    {
                            case JsonToken.StartObject: writer.WriteStartObject(); break;
                            case JsonToken.EndObject: writer.WriteEndObject(); break;
                            case JsonToken.StartArray: writer.WriteStartArray(); break;
                            case JsonToken.EndArray: writer.WriteEndArray(); break;
                            case JsonToken.PropertyName: writer.WritePropertyName((string)reader.Value); break;
                            case JsonToken.Integer:
                            // Numbers go out exactly as written, so 1.50 and 1.5 hash differently
                            // and no float rounding enters the hash.
                            case JsonToken.Float: writer.WriteRawValue(locations.Number(reader)); break;
                            case JsonToken.String: writer.WriteValue((string)reader.Value); break;
                            case JsonToken.Boolean: writer.WriteValue((bool)reader.Value); break;
                            case JsonToken.Null: writer.WriteNull(); break;
                            default: throw new JsonReaderException("Unsupported catalog JSON token.");
                    }
            }
            if (!rootSeen) throw new ArgumentException("construction_catalog_schema_invalid");
            writer.Flush();
            using var hash = SHA256.Create();
            // BitConverter yields uppercase byte pairs separated by '-', which become 64 lowercase
            // hex characters here.
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(buffer.ToString()))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Overwrites each depth-1 numeric value in policy with the portable parse of its source
    /// digits, so policy doubles match on every machine. A name absent from policy or not holding a
    /// JValue is left as it is, and so is a non-numeric value.
    /// </summary>
    internal static void RestorePolicyNumbers(JObject policy, string text)
    {
            var locations = new Locations(text);
            using var reader = Reader(text);
            while (reader.Read())
            {
                    if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1) continue;
                    string name = (string)reader.Value;
                    if (!ReadValue(reader)) throw new JsonReaderException("Missing policy value.");
                    if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
                    {
                            if (policy[name] is JValue value)
                            {
                                    double parsed = PortableSchema3NumberV1.Parse(locations.Number(reader));
                                    value.Value = parsed;
                                    continue;
                            }
                    }
                    // Skip moves past an object or array value so its inner names are never
                    // visited. On a primitive value it leaves the reader where it is.
                    reader.Skip();
            }
    }
    /// <summary>
    /// Writes the definition compactly, in root property order. constructionModules goes through
    /// the catalog's canonical writer. policy is rebuilt from the typed policy with exactly seven
    /// fields in a fixed order, dropping any other keys it had. Every other property is copied as
    /// parsed, and a policy is written only when root has a policy property.
    /// </summary>
    internal static string SerializeDefinition(JObject root, NpcDefinitionPolicy policy)
    {
            using var buffer = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = Writer(buffer);
            writer.WriteStartObject();
            foreach (var property in root.Properties())
            {
                    writer.WritePropertyName(property.Name);
                    if (property.Name=="constructionModules") ConstructionModuleCatalog.WriteCanonical(property.Value, writer);
                    else if (property.Name=="policy")
                    {
                            writer.WriteStartObject();
                            WriteNumber(writer, "hungryThreshold", policy.HungryThreshold);
                            WriteNumber(writer, "tiredThreshold", policy.TiredThreshold);
                            WriteNumber(writer, "lonelyThreshold", policy.LonelyThreshold);
                            WriteNumber(writer, "dayStartHour", policy.DayStartHour);
                            WriteNumber(writer, "nightStartHour", policy.NightStartHour);
                            WriteNumber(writer, "workStartHour", policy.WorkStartHour);
                            WriteNumber(writer, "workEndHour", policy.WorkEndHour);
                            writer.WriteEndObject();
                    }
                    else property.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
            writer.Flush();
            return buffer.ToString();
    }
    /// <summary>
    /// A raw value keeps Format's text exactly, such as "4.0", instead of letting the writer format
    /// the double.
    /// </summary>
    private static void WriteNumber(JsonWriter writer, string name, double value)
    {
            writer.WritePropertyName(name);
            writer.WriteRawValue(PortableSchema3NumberV1.Format(value));
    }

    /// <summary>
    /// Advances to the next non-comment token and returns false when the input ends first.
    /// </summary>
    private static bool ReadValue(JsonTextReader reader)
    {
            while (reader.Read()) if (reader.TokenType != JsonToken.Comment) return true;
            return false;
    }

    private static JsonTextReader Reader(string text)
    {
        // Date parsing is off, so date-like strings stay strings and are rewritten unchanged.
        return new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
    }

    private static JsonTextWriter Writer(TextWriter text)
    {
        // No indentation and the invariant culture, so output does not vary with machine settings.
        return new JsonTextWriter(text) { Formatting = Formatting.None, Culture = CultureInfo.InvariantCulture };
    }
    }
