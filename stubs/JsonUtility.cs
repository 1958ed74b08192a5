// Stand-in for the engine's JsonUtility: writes and reads an object's serialized fields by reflection, so the game's scripts run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Like the engine's serializer: public fields and [SerializeField] non-public ones (not
    /// [NonSerialized], not readonly), under their own names, base-class fields first. Values may be
    /// numbers, bools, strings, enums (as integers), [Serializable] classes and structs, and arrays
    /// or List&lt;T&gt; of these; fields of other types are left out.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
                WriteObject(writer, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A new T with the fields found in the JSON; others keep their initial values. Empty text gives default(T).</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must be an object");
                // Nothing checks for engine object types here, unlike Unity, which refuses to
                // create a MonoBehaviour or ScriptableObject from JSON.
                return (T)ReadObject(doc.RootElement, typeof(T), null);
            }
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly
                        && IsSupported(f.FieldType))
                        yield return f;
        }

        private static bool IsSupported(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSupported(t.GetElementType());
            if (IsList(t)) return IsSupported(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string)
                || (!t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t));
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        private static object NewInstance(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj));
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, Type t, object v)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t.IsArray || IsList(t))
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null)
                    foreach (var item in (IList)v) WriteValue(w, element, item);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? NewInstance(t));
        }

        private static object ReadObject(JsonElement e, Type t, object existing)
        {
            object obj = existing ?? NewInstance(t);
            foreach (var f in SerializedFields(t))
                if (e.TryGetProperty(f.Name, out var value))
                    f.SetValue(obj, ReadValue(value, f.FieldType, f.GetValue(obj)));
            return obj;
        }

        private static object ReadValue(JsonElement e, Type t, object existing)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(e.GetDouble(), t);
            if (t.IsPrimitive) return Convert.ChangeType(e.TryGetInt64(out long l) ? l : (long)e.GetDouble(), t);
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t.IsArray || IsList(t))
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                if (e.ValueKind == JsonValueKind.Array)
                    foreach (var item in e.EnumerateArray()) items.Add(ReadValue(item, element, null));
                IList result = t.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                {
                    if (t.IsArray) result[i] = items[i];
                    else result.Add(items[i]);
                }
                return result;
            }
            return e.ValueKind == JsonValueKind.Object ? ReadObject(e, t, existing) : existing;
        }
    }
}
