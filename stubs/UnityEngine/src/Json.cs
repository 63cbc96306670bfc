// Stand-in for the Unity engine: JsonUtility. Like Unity's serializer it writes the public fields
// (and [SerializeField] private ones) of [Serializable] classes and structs, nested, in arrays and
// lists; enums as numbers; properties, statics and dictionaries are left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, SkipValidation = true }))
                WriteObject(writer, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Every target type is built with Activator.CreateInstance, UnityEngine.Object
            // subclasses included, whereas Unity's FromJson refuses MonoBehaviour and
            // ScriptableObject types with an ArgumentException.
            object target = Activator.CreateInstance(type, true);
            // Malformed JSON throws JsonException from JsonDocument.Parse here, while Unity's
            // FromJson throws ArgumentException.
            using var doc = JsonDocument.Parse(json);
            return Populate(target, doc.RootElement);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            // Private fields count only with [SerializeField]. The Rect and Bounds structs of this
            // stub keep their data in plain private fields, so they are written as {} and read
            // back unchanged, whereas Unity writes and reads their values.
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializable(f.FieldType));
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (type == typeof(float) || type == typeof(double))
            {
                double d = Convert.ToDouble(value);
                if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                else if (type == typeof(float)) w.WriteNumberValue((float)value);
                else w.WriteNumberValue(d);
                return;
            }
            if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (type.IsPrimitive)
            {
                if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
                else w.WriteNumberValue(Convert.ToInt64(value));
                return;
            }
            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null) foreach (var item in (IEnumerable)value) WriteValue(w, item, element);
                w.WriteEndArray();
                return;
            }
            // A missing nested object is written with its defaults, as Unity has no null here.
            WriteObject(w, value ?? Activator.CreateInstance(type, true));
        }

        /// <summary>Sets the fields found in the JSON; as in Unity, no serialized field stays null.</summary>
        private static object Populate(object target, JsonElement json, int depth = 0)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty(f.Name, out var element))
                {
                    try { f.SetValue(target, ReadValue(element, f.FieldType, f.GetValue(target), depth)); }
                    catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException) { }
                }
                if (f.GetValue(target) == null && depth < 10) f.SetValue(target, Empty(f.FieldType, depth));
            }
            return target;
        }

        private static object Empty(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType) return Activator.CreateInstance(type);
            return Populate(Activator.CreateInstance(type, true), default, depth + 1);
        }

        private static object ReadValue(JsonElement e, Type type, object existing, int depth)
        {
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, e.GetInt64());
            if (type == typeof(float) || type == typeof(double))
            {
                double d = e.ValueKind == JsonValueKind.String ? double.Parse(e.GetString(), CultureInfo.InvariantCulture) : e.GetDouble();
                return type == typeof(float) ? (object)(float)d : d;
            }
            if (type.IsPrimitive) return Convert.ChangeType(e.ValueKind == JsonValueKind.Number ? e.GetDecimal() : 0m, type, CultureInfo.InvariantCulture);
            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = e.ValueKind == JsonValueKind.Array
                    ? e.EnumerateArray().Select(x => ReadValue(x, element, null, depth + 1)).ToList()
                    : new List<object>();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            return Populate(existing ?? Activator.CreateInstance(type, true), e, depth + 1);
        }
    }
}
