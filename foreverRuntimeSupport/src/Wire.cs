using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace forever.RuntimeSupport;

/// <summary>
/// The JSON form of the request and answer messages: UTF-8, exactly the properties of the
/// class, enums by name. Anything malformed, oversized or null is a FormatException, the one
/// error the client's receivers catch.
/// </summary>
internal static class Wire
{
    const int MaxBytes = 262144;

    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Error, DateParseHandling = DateParseHandling.None,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = { new StringEnumConverter { AllowIntegerValues = false } }
    };

    internal static byte[] Encode(object value) => StrictUtf8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None, Settings));

    internal static T Decode<T>(byte[] payload) where T : class
    {
        if (payload == null || payload.Length > MaxBytes) throw new FormatException(typeof(T).Name + ": missing or too large");
        try
        {
            return JsonConvert.DeserializeObject<T>(StrictUtf8.GetString(payload), Settings)
                ?? throw new FormatException(typeof(T).Name + ": empty");
        }
        catch (Exception e) when (e is JsonException || e is DecoderFallbackException || e is ArgumentException)
        {
            throw new FormatException(typeof(T).Name + ": " + e.Message, e);
        }
    }

    /// <summary>Throws FormatException(key) unless the condition holds.</summary>
    internal static void Require([DoesNotReturnIf(false)] bool condition, string key)
    {
        if (!condition) throw new FormatException(key);
    }

    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Lower-case ASCII letters, digits and underscores, within the given length.</summary>
    internal static bool Key(string? value, int min, int max)
    {
        if (value == null || value.Length < min || value.Length > max) return false;
        foreach (char c in value)
            if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_')) return false;
        return true;
    }

    internal static bool Text(string? value, int max) => value != null && value.Length <= max;
}

/// <summary>A message in the JSON form of Wire, checked both ways: nothing invalid is sent or taken.</summary>
public abstract class WireMessage<TSelf> where TSelf : WireMessage<TSelf>
{
    internal abstract bool Valid();

    public byte[] Encode()
    {
        Wire.Require(Valid(), typeof(TSelf).Name + " invalid");
        return Wire.Encode(this);
    }

    public static TSelf Decode(byte[] payload)
    {
        TSelf message = Wire.Decode<TSelf>(payload);
        Wire.Require(message.Valid(), typeof(TSelf).Name + " invalid");
        return message;
    }
}
