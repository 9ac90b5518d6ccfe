// Stands for Unity's data services: Resources.Load (files under Resources/ beside the assemblies),
// PlayerPrefs (a JSON file in persistentDataPath) and JsonUtility (Unity's field serializer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> Loaded = new();

        internal static void Reset()
        {
            lock (Loaded) Loaded.Clear();
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        /// <summary>The file Resources/&lt;path&gt;.&lt;any extension&gt;; null when there is none or not of the type.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            lock (Loaded)
            {
                if (Loaded.TryGetValue((path, systemTypeInstance), out var cached)) return cached;
                var file = Find(path);
                var asset = file == null ? null : Create(file, systemTypeInstance);
                if (asset != null)
                {
                    asset.name = Path.GetFileNameWithoutExtension(file);
                    Loaded[(path, systemTypeInstance)] = asset;
                }
                return asset;
            }
        }

        private static string Find(string path)
        {
            var roots = new[] { Path.GetDirectoryName(typeof(Resources).Assembly.Location), AppContext.BaseDirectory };
            foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct())
            {
                var folder = Path.Combine(root, "Resources", Path.GetDirectoryName(path) ?? "");
                if (!Directory.Exists(folder)) continue;
                var file = Directory.GetFiles(folder, Path.GetFileName(path) + ".*")
                    .Where(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path) && !f.EndsWith(".meta"))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (file != null) return file;
            }
            return null;
        }

        private static Object Create(string file, Type type)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            var isImage = extension is ".png" or ".jpg" or ".jpeg";
            var isAudio = extension is ".wav" or ".ogg" or ".mp3";
            // Only Sprite, AudioClip and TextAsset requests can give an asset; a request for any
            // other type, such as Texture2D or GameObject, gives null here, where Unity would load
            // it.
            if (type == typeof(Sprite) && isImage) return new Sprite();
            if (type == typeof(AudioClip) && isAudio) return new AudioClip();
            // Any file that is neither image nor audio becomes a TextAsset, whatever its
            // extension, whereas Unity makes TextAssets only from its text asset file types.
            if (type == typeof(TextAsset) && !isImage && !isAudio) return new TextAsset(File.ReadAllText(file));
            return null;
        }
    }

    /// <summary>Loaded at Boot, written on Save and at Shutdown.</summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static readonly Dictionary<string, object> Values = new();

        private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        internal static void Load()
        {
            lock (Values)
            {
                Values.Clear();
                if (!File.Exists(FilePath)) return;
                var root = JsonNode.Parse(File.ReadAllText(FilePath));
                foreach (var kv in root?["ints"]?.AsObject() ?? new JsonObject()) Values[kv.Key] = kv.Value.GetValue<int>();
                foreach (var kv in root?["strings"]?.AsObject() ?? new JsonObject()) Values[kv.Key] = kv.Value.GetValue<string>();
            }
        }

        public static void Save()
        {
            lock (Values)
            {
                var root = new JsonObject
                {
                    ["ints"] = new JsonObject(Values.Where(kv => kv.Value is int).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)(int)kv.Value))),
                    ["strings"] = new JsonObject(Values.Where(kv => kv.Value is string).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)(string)kv.Value))),
                };
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (Values) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        private static void Set(string key, object value)
        {
            lock (Values) Values[key] = value;
        }

        /// <summary>
        /// Only ints and strings are kept; Unity's PlayerPrefs also stores floats and has DeleteKey
        /// and DeleteAll, which this stub lacks.
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);

        public static bool HasKey(string key)
        {
            lock (Values) return Values.ContainsKey(key);
        }
    }

    /// <summary>Public and [SerializeField] fields of serializable types, base class first; enums as numbers.</summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                   {
                       Indented = prettyPrint,
                       IndentSize = 4,
                       Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                       SkipValidation = true,
                   }))
            {
                WriteObject(writer, obj, obj.GetType(), 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            var target = New(type);
            return Populate(Parse(json).RootElement, type, target, 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Populate(Parse(json).RootElement, objectToOverwrite.GetType(), objectToOverwrite, 0);
        }

        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t.Namespace != "UnityEngine"; t = t.BaseType)
                chain.Insert(0, t);
            if (type.Namespace == "UnityEngine") chain.Add(type);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializable(f.FieldType)) continue;
                    yield return f;
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsElement(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsElement(type.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface) return false;
            // Framework types (Dictionary, DateTime, Nullable...) are not serialized, as in Unity.
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return false;
            return type.GetCustomAttribute<SerializableAttribute>(false) != null;
        }

        private static bool IsElement(Type type) =>
            !type.IsArray && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(type);

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (var f in SerializedFields(type))
            {
                if (depth >= MaxDepth && !f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.FieldType.IsEnum) continue;
                writer.WritePropertyName(f.Name);
                WriteValue(writer, f.GetValue(obj), f.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) writer.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (type == typeof(float)) WriteNumber(writer, (float)value);
            else if (type == typeof(double)) WriteNumber(writer, (double)value);
            else if (type.IsEnum) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(ulong)) writer.WriteNumberValue((ulong)value);
            else if (type == typeof(char)) writer.WriteNumberValue((char)value);
            else if (type.IsPrimitive) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value)
                        WriteValue(writer, item, element, depth);
                writer.WriteEndArray();
            }
            else WriteObject(writer, value ?? New(type), type, depth);
        }

        private static void WriteNumber(Utf8JsonWriter writer, double value)
        {
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteRawValue(double.IsNaN(value) ? "NaN" : value > 0 ? "Infinity" : "-Infinity", true);
        }

        private static void WriteNumber(Utf8JsonWriter writer, float value)
        {
            if (float.IsFinite(value)) writer.WriteNumberValue(value);
            else WriteNumber(writer, (double)value);
        }

        /// <summary>Fills the serialized fields of target from a JSON object; returns target.</summary>
        private static object Populate(JsonElement json, Type type, object target, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object) return target;
            foreach (var f in SerializedFields(type))
            {
                if (!json.TryGetProperty(f.Name, out var value)) continue;
                if (TryRead(value, f.FieldType, f.GetValue(target), depth + 1, out var read)) f.SetValue(target, read);
            }
            return target;
        }

        private static bool TryRead(JsonElement json, Type type, object existing, int depth, out object result)
        {
            result = null;
            switch (json.ValueKind)
            {
                case JsonValueKind.String when type == typeof(string):
                    result = json.GetString();
                    return true;
                case JsonValueKind.True or JsonValueKind.False when type == typeof(bool):
                    result = json.GetBoolean();
                    return true;
                case JsonValueKind.Number when type.IsEnum:
                    result = Enum.ToObject(type, json.TryGetInt64(out var e) ? e : (long)json.GetDouble());
                    return true;
                case JsonValueKind.Number when type.IsPrimitive && type != typeof(bool):
                    result = type == typeof(float) || type == typeof(double)
                        ? Convert.ChangeType(json.GetDouble(), type)
                        : json.TryGetInt64(out var l) ? Convert.ChangeType(l, type) : Convert.ChangeType(Math.Truncate(json.GetDouble()), type);
                    return true;
                case JsonValueKind.Array when type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>):
                    var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in json.EnumerateArray())
                        items.Add(TryRead(item, element, null, depth, out var r) ? r : Default(element));
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, items.Count);
                        for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        result = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        result = list;
                    }
                    return true;
                case JsonValueKind.Object when !type.IsPrimitive && type != typeof(string) && !type.IsArray && depth <= MaxDepth:
                    result = Populate(json, type, existing ?? New(type), depth);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>By the parameterless constructor when there is one, else uninitialized, as Unity does.</summary>
        private static object New(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);

        private static object Default(Type type) =>
            type == typeof(string) ? "" : type.IsValueType || IsSerializable(type) && !type.IsArray ? New(type) : null;
    }
}
