// Stand-in for UnityEngine.JsonUtility (Unity engine serialization): JSON over the fields Unity serializes (public and
// [SerializeField] fields of primitives, strings, enums, arrays, lists, [Serializable] types, Unity value types, object
// references as instance ids), with ISerializationCallbackReceiver called around it. Built on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

// The type and field flags read here are the [Serializable] / [NonSerialized] markers Unity's serializer honours.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops following nested serializable classes this deep (a guard against self-nesting types).
        const int k_MaxDepth = 10;

        static readonly ConcurrentDictionary<Type, Member[]> s_Members = new ConcurrentDictionary<Type, Member[]>();

        static readonly JsonDocumentOptions s_ReadOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        // One serialized member: a field, or (for a few Unity value types) a property under its serialized name.
        sealed class Member
        {
            public string name;
            public Type type;
            public Func<object, object> get;
            public Action<object, object> set;
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        internal static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            Type type = obj.GetType();
            if (!IsObjectShaped(type))
            {
                return "{}";
            }
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    WriteObject(writer, obj, type, 0);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default(T) : (T)result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            using (JsonDocument doc = Parse(json))
            {
                ReadInto(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType());
            }
        }

        // FromJson by a runtime type (Unity's FromJson(string, Type)); used by the stand-in itself.
        internal static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (!IsObjectShaped(type))
            {
                throw new ArgumentException("JSON can only be read into a class or struct, not '" + type.Name + "'.");
            }
            using (JsonDocument doc = Parse(json))
            {
                object target = NewInstance(type);
                ReadInto(doc.RootElement, target, type);
                return target;
            }
        }

        static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, s_ReadOptions);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        // ---- which types and fields take part ----

        static bool IsObjectShaped(Type type)
        {
            return !(type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || IsList(type)
                || typeof(Delegate).IsAssignableFrom(type) || type.IsPointer);
        }

        static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        static Type ElementType(Type type)
        {
            return type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
        }

        static bool IsPlainValue(Type type)
        {
            return (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(string) || type.IsEnum;
        }

        static bool IsSerializableType(Type type)
        {
            if (IsPlainValue(type) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray || IsList(type))
            {
                if (type.IsArray && type.GetArrayRank() != 1)
                {
                    return false;
                }
                Type element = ElementType(type);
                return !element.IsArray && !IsList(element) && IsSerializableType(element);
            }
            return IsSerializableCustom(type);
        }

        static bool IsSerializableCustom(Type type)
        {
            if (type.IsAbstract || type.IsInterface || type.IsPointer || type.IsByRef || type.ContainsGenericParameters
                || type == typeof(object) || typeof(Delegate).IsAssignableFrom(type) || Nullable.GetUnderlyingType(type) != null)
            {
                return false;
            }
            if (type.Assembly == typeof(object).Assembly || (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal)))
            {
                return false;
            }
            bool marked = (type.Attributes & TypeAttributes.Serializable) != 0;
            if (type.Assembly == typeof(JsonUtility).Assembly && type.IsValueType)
            {
                // The engine's own structs (vectors, colours, bindings...) serialize whether or not they are marked.
                return true;
            }
            return marked;
        }

        static bool IsEngineObjectBase(Type declaring)
        {
            return typeof(Object).IsAssignableFrom(declaring) && declaring.Assembly == typeof(Object).Assembly
                && declaring.Namespace == "UnityEngine";
        }

        static Member[] MembersOf(Type type)
        {
            return s_Members.GetOrAdd(type, BuildMembers);
        }

        static Member[] BuildMembers(Type type)
        {
            Member[] surrogate = SurrogateMembers(type);
            if (surrogate != null)
            {
                return surrogate;
            }
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (IsEngineObjectBase(t))
                {
                    // Object, Component, MonoBehaviour, ScriptableObject...: their own state is not part of the JSON.
                    break;
                }
                chain.Add(t);
            }
            chain.Reverse();
            var members = new List<Member>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Type t in chain)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
                    {
                        continue;
                    }
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
                    {
                        continue;
                    }
                    if (!IsSerializableType(f.FieldType) || !names.Add(f.Name))
                    {
                        continue;
                    }
                    FieldInfo field = f;
                    members.Add(new Member
                    {
                        name = field.Name,
                        type = field.FieldType,
                        get = field.GetValue,
                        set = field.SetValue,
                    });
                }
            }
            if (members.Count == 0 && type.IsValueType && type.Assembly == typeof(JsonUtility).Assembly && type.Namespace == "UnityEngine")
            {
                // An engine value type kept in private fields: fall back to its settable properties.
                foreach (PropertyInfo p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSerializableType(p.PropertyType))
                    {
                        members.Add(PropertyMember(p.Name, p));
                    }
                }
            }
            return members.ToArray();
        }

        // Unity value types whose serialized names differ from their public members.
        static Member[] SurrogateMembers(Type type)
        {
            if (type.Assembly != typeof(JsonUtility).Assembly || type.Namespace != "UnityEngine")
            {
                return null;
            }
            string[] map;
            switch (type.Name)
            {
                case "Rect":
                case "RectInt":
                    map = new[] { "x", "x", "y", "y", "width", "width", "height", "height" };
                    break;
                case "Bounds":
                    map = new[] { "m_Center", "center", "m_Extent", "extents" };
                    break;
                case "BoundsInt":
                    map = new[] { "m_Position", "position", "m_Size", "size" };
                    break;
                case "LayerMask":
                    map = new[] { "m_Bits", "value" };
                    break;
                default:
                    return null;
            }
            var members = new List<Member>();
            for (int i = 0; i < map.Length; i += 2)
            {
                PropertyInfo p = type.GetProperty(map[i + 1], BindingFlags.Instance | BindingFlags.Public);
                if (p == null || !p.CanRead || !p.CanWrite)
                {
                    return null;
                }
                members.Add(PropertyMember(map[i], p));
            }
            return members.ToArray();
        }

        static Member PropertyMember(string name, PropertyInfo p)
        {
            return new Member
            {
                name = name,
                type = p.PropertyType,
                get = target => p.GetValue(target),
                set = (target, value) => p.SetValue(target, value),
            };
        }

        internal static object NewInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver)
            {
                receiver.OnBeforeSerialize();
            }
            writer.WriteStartObject();
            if (depth <= k_MaxDepth)
            {
                foreach (Member m in MembersOf(type))
                {
                    writer.WritePropertyName(m.name);
                    WriteValue(writer, m.get(obj), m.type, depth);
                }
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
                return;
            }
            if (type.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(type);
                if (underlying == typeof(ulong))
                {
                    writer.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                return;
            }
            if (type.IsPrimitive)
            {
                WritePrimitive(writer, value, type);
                return;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", (object)o == null ? 0 : o.GetInstanceID());
                writer.WriteEndObject();
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type element = ElementType(type);
                writer.WriteStartArray();
                if (value is IList list)
                {
                    foreach (object item in list)
                    {
                        WriteValue(writer, item, element, depth);
                    }
                }
                writer.WriteEndArray();
                return;
            }
            if (value == null)
            {
                // Unity has no null for a serializable class: a missing one is written as a fresh instance.
                if (depth + 1 > k_MaxDepth)
                {
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                    return;
                }
                value = NewInstance(type);
            }
            WriteObject(writer, value, type, depth + 1);
        }

        static void WritePrimitive(Utf8JsonWriter writer, object value, Type type)
        {
            if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                float f = (float)value;
                if (float.IsFinite(f))
                {
                    writer.WriteNumberValue(f);
                }
                else
                {
                    writer.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (type == typeof(double))
            {
                double d = (double)value;
                if (double.IsFinite(d))
                {
                    writer.WriteNumberValue(d);
                }
                else
                {
                    writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (type == typeof(char))
            {
                writer.WriteNumberValue((int)(char)value);
            }
            else if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
            }
            else
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }

        // ---- reading ----

        static void ReadInto(JsonElement element, object target, Type type)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (Member m in MembersOf(type))
                {
                    if (element.TryGetProperty(m.name, out JsonElement value))
                    {
                        m.set(target, ReadValue(value, m.type, m.get(target)));
                    }
                }
            }
            if (target is ISerializationCallbackReceiver receiver)
            {
                receiver.OnAfterDeserialize();
            }
        }

        // Returns the value read from the JSON, or `existing` when the JSON does not fit the type (Unity skips those).
        static object ReadValue(JsonElement e, Type type, object existing)
        {
            if (type == typeof(string))
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.String: return e.GetString();
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False: return e.GetRawText();
                    default: return existing;
                }
            }
            if (type.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.Number)
                {
                    if (e.TryGetInt64(out long l))
                    {
                        return Enum.ToObject(type, l);
                    }
                    if (e.TryGetUInt64(out ulong ul))
                    {
                        return Enum.ToObject(type, ul);
                    }
                }
                else if (e.ValueKind == JsonValueKind.String && Enum.TryParse(type, e.GetString(), true, out object parsed))
                {
                    return parsed;
                }
                return existing;
            }
            if (type.IsPrimitive)
            {
                return ReadPrimitive(e, type, existing);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (e.ValueKind == JsonValueKind.Null)
                {
                    return null;
                }
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("instanceID", out JsonElement id)
                    && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out int instanceId))
                {
                    // Only "no object" is resolved; any other id keeps the reference the target already holds.
                    return instanceId == 0 ? null : existing;
                }
                return existing;
            }
            if (type.IsArray || IsList(type))
            {
                if (e.ValueKind != JsonValueKind.Array)
                {
                    return existing;
                }
                Type elementType = ElementType(type);
                var items = new List<object>();
                foreach (JsonElement item in e.EnumerateArray())
                {
                    object fresh = elementType.IsValueType ? Activator.CreateInstance(elementType) : null;
                    items.Add(ReadValue(item, elementType, fresh));
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items)
                {
                    list.Add(item);
                }
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object)
            {
                return existing;
            }
            object target = existing ?? NewInstance(type);
            ReadInto(e, target, type);
            return target;
        }

        static object ReadPrimitive(JsonElement e, Type type, object existing)
        {
            if (type == typeof(bool))
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number: return e.TryGetDouble(out double n) ? n != 0 : existing;
                    case JsonValueKind.String: return bool.TryParse(e.GetString(), out bool b) ? b : existing;
                    default: return existing;
                }
            }
            double number;
            if (e.ValueKind == JsonValueKind.Number)
            {
                if (type == typeof(long) && e.TryGetInt64(out long l))
                {
                    return l;
                }
                if (type == typeof(ulong) && e.TryGetUInt64(out ulong ul))
                {
                    return ul;
                }
                if (!e.TryGetDouble(out number))
                {
                    return existing;
                }
            }
            else if (e.ValueKind == JsonValueKind.String)
            {
                string text = e.GetString();
                if (type == typeof(char) && text.Length == 1)
                {
                    return text[0];
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return existing;
                }
            }
            else
            {
                return existing;
            }
            if (type == typeof(float))
            {
                return (float)number;
            }
            if (type == typeof(double))
            {
                return number;
            }
            try
            {
                if (type == typeof(char))
                {
                    return (char)checked((ushort)Math.Round(number));
                }
                return Convert.ChangeType(Math.Round(number), type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return existing;
            }
        }
    }
}
