// Stand-in for Unity's JsonUtility: Unity's serialization rules over System.Text.Json.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's JsonUtility also offers FromJson(string, Type) and FromJsonOverwrite. This stub has
    /// only the generic FromJson&lt;T&gt; and the two ToJson overloads.
    /// </summary>
    public static class JsonUtility
    {
        // Unity stops serializing nested objects below this depth (it warns about cycles there).
        const int MaxDepth = 10;

        static readonly HashSet<Type> Primitives = new HashSet<Type>
        {
            typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(char), typeof(string),
        };
        static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (!IsRootType(type)) return "{}";
            var buffer = new ArrayBufferWriter<byte>();
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using (var w = new Utf8JsonWriter(buffer, options)) WriteObject(w, type, obj, 1);
            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }

        /// <summary>
        /// Null or empty text gives default(T), as Unity does. Fields missing from the JSON keep the
        /// values the parameterless constructor gave them.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            var type = typeof(T);
            if (string.IsNullOrEmpty(json)) return default;
            if (type.IsAbstract || type.IsInterface || typeof(Object).IsAssignableFrom(type) || !IsRootType(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                object target = Create(type);
                ReadObject(type, doc.RootElement, target, 1);
                return (T)target;
            }
        }

        // ---- which types and fields take part ----

        static bool IsRootType(Type t)
            => !Primitives.Contains(t) && !t.IsEnum && !t.IsArray && !t.IsPointer && !IsList(t)
            && !typeof(Delegate).IsAssignableFrom(t) && !t.ContainsGenericParameters;

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // A [Serializable] class or struct of the game, or one of Unity's own structs (Vector3, Color...).
        static bool IsComposite(Type t)
        {
            if (Primitives.Contains(t) || t.IsEnum || t.IsArray || t.IsPointer || t.IsAbstract || t.IsInterface) return false;
            // Fields that refer to UnityEngine.Object types are left out entirely here, while
            // Unity writes them as an object holding the instance ID.
            if (t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.", StringComparison.Ordinal))) return false;
            if (t.IsDefined(typeof(SerializableAttribute), false)) return true;
            return t.IsValueType && t.Namespace == "UnityEngine" && t.Assembly == typeof(JsonUtility).Assembly;
        }

        static bool IsElement(Type t) => Primitives.Contains(t) || t.IsEnum || IsComposite(t);

        static Type ElementOf(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElement(t.GetElementType()) ? t.GetElementType() : null;
            if (IsList(t)) { var e = t.GetGenericArguments()[0]; return IsElement(e) ? e : null; }
            return null;
        }

        static bool IsSupported(Type t) => IsElement(t) || ElementOf(t) != null;

        // True when the field nests objects, so it counts against the depth limit.
        static bool Nests(Type t) => IsComposite(t) || (ElementOf(t) is Type e && IsComposite(e));

        static FieldInfo[] Fields(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
            {
                if (c.Assembly == typeof(JsonUtility).Assembly && typeof(Object).IsAssignableFrom(c)) break;
                chain.Insert(0, c);
            }
            var fields = new List<FieldInfo>();
            foreach (var c in chain)
            {
                var declared = c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false))
                    .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                    .Where(f => IsSupported(f.FieldType))
                    .OrderBy(f => f.MetadataToken);
                fields.AddRange(declared);
            }
            return fields.ToArray();
        });

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, Type type, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (var f in Fields(type))
            {
                if (depth >= MaxDepth && Nests(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj), depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) WriteReal(w, (float)v, ((float)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(double)) WriteReal(w, (double)v, ((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(char)) w.WriteNumberValue((int)(char)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsEnum)
            {
                var raw = Convert.ChangeType(v, Enum.GetUnderlyingType(t), CultureInfo.InvariantCulture);
                if (raw is ulong u) w.WriteNumberValue(u); else w.WriteNumberValue(Convert.ToInt64(raw, CultureInfo.InvariantCulture));
            }
            else if (Primitives.Contains(t)) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (ElementOf(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, e, item, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, t, v ?? Create(t), depth + 1);
        }

        // JSON has no NaN or infinities, so those go out as the strings "NaN", "Infinity", "-Infinity".
        static void WriteReal(Utf8JsonWriter w, double value, string text)
        {
            if (double.IsFinite(value)) w.WriteRawValue(text, true);
            else w.WriteStringValue(text);
        }

        // ---- reading ----

        static void ReadObject(Type type, JsonElement json, object target, int depth)
        {
            var fields = Fields(type);
            foreach (var prop in json.EnumerateObject())
            {
                FieldInfo f = null;
                foreach (var c in fields) if (c.Name == prop.Name) f = c;
                if (f == null || (depth >= MaxDepth && Nests(f.FieldType))) continue;
                if (TryRead(f.FieldType, prop.Value, f.GetValue(target), depth, out var value)) f.SetValue(target, value);
            }
        }

        // False when the JSON value does not fit the field (null, wrong kind): the field keeps its value.
        static bool TryRead(Type t, JsonElement e, object current, int depth, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return false;
                case JsonValueKind.String:
                    if (t == typeof(string)) { value = e.GetString(); return true; }
                    if (t == typeof(char)) { var s = e.GetString(); if (s.Length != 1) return false; value = s[0]; return true; }
                    if (t == typeof(float) || t == typeof(double))
                    {
                        if (!double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                        value = t == typeof(float) ? (object)(float)d : d;
                        return true;
                    }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (t != typeof(bool)) return false;
                    value = e.ValueKind == JsonValueKind.True;
                    return true;
                case JsonValueKind.Number:
                    return TryReadNumber(t, e, out value);
                case JsonValueKind.Array:
                {
                    var elem = ElementOf(t);
                    if (elem == null) return false;
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray()) items.Add(TryRead(elem, item, null, depth, out var v) ? v : BlankElement(elem));
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(elem, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                case JsonValueKind.Object:
                {
                    if (!IsComposite(t)) return false;
                    // A nested class is filled as a new instance; a struct starts from its current value.
                    var target = t.IsValueType && current != null ? current : Create(t);
                    ReadObject(t, e, target, depth + 1);
                    value = target;
                    return true;
                }
            }
            return false;
        }

        // An array element that is null or of the wrong kind: "" for strings, a fresh object for classes.
        static object BlankElement(Type t)
        {
            if (t == typeof(string)) return "";
            if (IsComposite(t) || t.IsValueType) return Create(t);
            return null;
        }

        static bool TryReadNumber(Type t, JsonElement e, out object value)
        {
            value = null;
            if (t == typeof(float))
            {
                if (e.TryGetSingle(out var f)) value = f; else if (e.TryGetDouble(out var d)) value = (float)d; else return false;
                return true;
            }
            if (t == typeof(double))
            {
                if (!e.TryGetDouble(out var d)) return false;
                value = d;
                return true;
            }
            if (t == typeof(bool))
            {
                if (!e.TryGetDouble(out var d)) return false;
                value = d != 0;
                return true;
            }
            if (!(t.IsEnum || (Primitives.Contains(t) && t != typeof(string)))) return false;
            // Integers: a fractional or exponent form such as 3.0 is accepted and truncated.
            long n;
            if (e.TryGetInt64(out var l)) n = l;
            else if (e.TryGetUInt64(out var u)) n = unchecked((long)u);
            else if (e.TryGetDouble(out var d) && !double.IsNaN(d)) n = d >= 9.2e18 ? long.MaxValue : d <= -9.2e18 ? long.MinValue : (long)Math.Truncate(d);
            else return false;
            var target = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            object converted;
            unchecked
            {
                if (target == typeof(int)) converted = (int)n;
                else if (target == typeof(long)) converted = n;
                else if (target == typeof(uint)) converted = (uint)n;
                else if (target == typeof(ulong)) converted = (ulong)n;
                else if (target == typeof(short)) converted = (short)n;
                else if (target == typeof(ushort)) converted = (ushort)n;
                else if (target == typeof(byte)) converted = (byte)n;
                else if (target == typeof(sbyte)) converted = (sbyte)n;
                else if (target == typeof(char)) converted = (char)n;
                else return false;
            }
            value = t.IsEnum ? Enum.ToObject(t, converted) : converted;
            return true;
        }
    }
}
