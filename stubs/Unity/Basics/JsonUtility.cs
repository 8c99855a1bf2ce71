// Stand-in for the engine's JSON serializer (UnityEngine.JsonUtility): public and [SerializeField] fields by exact
// name, nested [Serializable] classes/structs, arrays and List<T>, enums as numbers; absent fields keep their defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType());
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            var root = Parse(json);
            if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            // Unity throws an ArgumentException when T derives from MonoBehaviour or
            // ScriptableObject. This stub has no such check and creates and fills the instance.
            object o = New(typeof(T));
            Fill(o, typeof(T), root);
            return (T)o;
        }

        static JsonElement Parse(string json)
        {
            try { using var doc = JsonDocument.Parse(json); return doc.RootElement.Clone(); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static bool IsSerializableField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !Attribute.IsDefined(f, typeof(SerializeField))) return false;
            return IsSupported(f.FieldType);
        }
        static bool IsSupported(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementSupported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElementSupported(t.GetGenericArguments()[0]);
            return !t.IsGenericType && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
        }
        static bool IsElementSupported(Type t) => !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && IsSupported(t);

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializableField(f)) yield return f;
        }

        // ---- writing ----
        static void WriteObject(StringBuilder sb, object o, Type t)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(t))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(o), f.FieldType);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t)
        {
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v).ToString(Inv));
            else if (t == typeof(float)) sb.Append(Num((float)v));
            else if (t == typeof(double)) sb.Append(Num((double)v));
            else if (t == typeof(char)) sb.Append(((int)(char)v).ToString(Inv));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            else if (t.IsArray || t.IsGenericType)
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (var e in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, e, et);
                    }
                sb.Append(']');
            }
            else WriteObject(sb, v ?? New(t), t);
        }

        static string Num(float f) => float.IsFinite(f) ? f.ToString("R", Inv) : "0";
        static string Num(double d) => double.IsFinite(d) ? d.ToString("R", Inv) : "0";

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----
        static void Fill(object o, Type t, JsonElement obj)
        {
            foreach (var f in Fields(t))
            {
                if (!obj.TryGetProperty(f.Name, out var el)) continue;
                if (TryRead(el, f.FieldType, f.GetValue(o), out object v)) f.SetValue(o, v);
            }
        }

        static bool TryRead(JsonElement el, Type t, object current, out object v)
        {
            v = null;
            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    if (t == typeof(string)) { v = el.GetString(); return true; }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (t == typeof(bool)) { v = el.GetBoolean(); return true; }
                    return false;
                case JsonValueKind.Number:
                    return TryNumber(el, t, out v);
                case JsonValueKind.Array:
                    if (!t.IsArray && !t.IsGenericType) return false;
                    Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var e in el.EnumerateArray())
                        items.Add(TryRead(e, et, null, out var ev) ? ev : (et.IsValueType ? Activator.CreateInstance(et) : et == typeof(string) ? "" : New(et)));
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        v = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (var i in items) list.Add(i);
                        v = list;
                    }
                    return true;
                case JsonValueKind.Object:
                    if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || t.IsGenericType) return false;
                    v = current ?? New(t);
                    Fill(v, t, el);
                    return true;
                default:
                    return false;
            }
        }

        static bool TryNumber(JsonElement el, Type t, out object v)
        {
            v = null;
            Type nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (!nt.IsPrimitive || nt == typeof(bool)) return false;
            if (nt == typeof(float)) v = (float)el.GetDouble();
            else if (nt == typeof(double)) v = el.GetDouble();
            else
            {
                object n;
                if (el.TryGetInt64(out long l)) n = l;
                else if (el.TryGetUInt64(out ulong ul)) n = ul;
                else n = (long)Math.Truncate(el.GetDouble());
                try { v = Convert.ChangeType(n, nt, Inv); } catch (OverflowException) { return false; }
            }
            if (t.IsEnum) v = Enum.ToObject(t, v);
            return true;
        }
    }
}
