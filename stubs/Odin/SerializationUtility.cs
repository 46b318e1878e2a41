// Stand-in of the Odin serializer (not Odin): SerializationUtility, handing the object graph on to
// Newtonsoft.Json. Every instance field is written (public and private, inherited ones too, not
// [NonSerialized] ones), no properties; shared references and cycles are kept; a type name read from
// the data goes through the context's binder, and an object whose type the binder refuses is left null.
// Binary, JSON and Nodes are all UTF-8 JSON here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Sirenix.Serialization
{
    public static class SerializationUtility
    {
        public static byte[] SerializeValue<T>(T value, DataFormat format, SerializationContext context = null)
        {
            context = context ?? new SerializationContext();
            var bridge = new OdinJson(context.Binder, context.Config?.DebugContext,
                context.IndexReferenceResolver, context.StringReferenceResolver, context.GuidReferenceResolver);
            JsonSerializer serializer = bridge.Serializer();
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text)) serializer.Serialize(writer, value, typeof(T));
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        public static T DeserializeValue<T>(byte[] bytes, DataFormat format, DeserializationContext context = null)
        {
            if (bytes == null || bytes.Length == 0) return default(T);
            context = context ?? new DeserializationContext();
            var bridge = new OdinJson(context.Binder, context.Config?.DebugContext,
                context.IndexReferenceResolver, context.StringReferenceResolver, context.GuidReferenceResolver);
            JToken root;
            using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes))))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                reader.MaxDepth = null;
                root = JToken.ReadFrom(reader);
            }
            root = bridge.LeaveOutRefused(root);
            if (root.Type == JTokenType.Null) return default(T);
            object result = bridge.Serializer().Deserialize(new JTokenReader(root), typeof(T));
            return result is T typed ? typed : default(T);
        }

        public static object CreateCopy(object obj)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            if (type.IsPrimitive || type.IsEnum || obj is string || obj is decimal || OdinJson.IsUnityObject(type)) return obj;
            // Unity objects inside the graph come back null in the copy, since no external
            // resolver is given and UnityObjectConverter writes them as null. Odin's CreateCopy
            // passes the same Unity object references through to the copy.
            return DeserializeValue<object>(SerializeValue<object>(obj, DataFormat.Binary), DataFormat.Binary);
        }
    }

    // One serialization or deserialization: the Newtonsoft settings built around one context.
    internal sealed class OdinJson
    {
        private static readonly FieldsOnlyResolver Resolver = new FieldsOnlyResolver();

        private readonly TwoWaySerializationBinder binder;
        private readonly DebugContext debug;
        private readonly IExternalIndexReferenceResolver indexResolver;
        private readonly IExternalStringReferenceResolver stringResolver;
        private readonly IExternalGuidReferenceResolver guidResolver;
        private readonly Dictionary<string, Type> bound = new Dictionary<string, Type>();

        public OdinJson(TwoWaySerializationBinder binder, DebugContext debug, IExternalIndexReferenceResolver index,
            IExternalStringReferenceResolver strings, IExternalGuidReferenceResolver guids)
        {
            this.binder = binder ?? TwoWaySerializationBinder.Default;
            this.debug = debug;
            indexResolver = index;
            stringResolver = strings;
            guidResolver = guids;
        }

        public JsonSerializer Serializer()
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.All,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MetadataPropertyHandling = MetadataPropertyHandling.Default,
                ContractResolver = Resolver,
                SerializationBinder = new BinderBridge(this),
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
                MaxDepth = null,
                EqualityComparer = ReferenceEqualityComparer.Instance,
            };
            settings.Converters.Add(new UnityObjectConverter(this));
            return JsonSerializer.Create(settings);
        }

        // Every "$type" in the data is bound once through the context's binder; an object whose type
        // the binder refuses (or can't find) becomes null, and so does every "$ref" to an object
        // inside it.
        public JToken LeaveOutRefused(JToken root)
        {
            var dropped = new HashSet<string>();
            var holder = new JArray(root);
            Drop(holder, dropped);
            if (dropped.Count > 0) Unlink(holder, dropped);
            return holder[0];
        }

        private void Drop(JToken token, HashSet<string> dropped)
        {
            if (token is JObject obj)
            {
                if (obj["$type"] is JValue name && name.Type == JTokenType.String && Bind((string)name) == null)
                {
                    foreach (JObject inner in obj.DescendantsAndSelf().OfType<JObject>())
                        if (inner["$id"] is JValue id) dropped.Add(id.ToString());
                    obj.Replace(JValue.CreateNull());
                    return;
                }
                foreach (JProperty property in obj.Properties().ToList()) Drop(property.Value, dropped);
            }
            else if (token is JArray array)
            {
                foreach (JToken item in array.ToList()) Drop(item, dropped);
            }
        }

        private static void Unlink(JToken token, HashSet<string> dropped)
        {
            if (token is JObject obj)
            {
                if (obj.Count == 1 && obj["$ref"] is JValue target && dropped.Contains(target.ToString()))
                {
                    obj.Replace(JValue.CreateNull());
                    return;
                }
                foreach (JProperty property in obj.Properties().ToList()) Unlink(property.Value, dropped);
            }
            else if (token is JArray array)
            {
                foreach (JToken item in array.ToList()) Unlink(item, dropped);
            }
        }

        private static string Normal(string fullName)
        {
            Split(fullName, out string typeName, out string assemblyName);
            return assemblyName == null ? typeName : typeName + ", " + assemblyName;
        }

        // "Type[[Arg, Asm]], Asm" splits at the first comma outside brackets.
        internal static void Split(string fullName, out string typeName, out string assemblyName)
        {
            int depth = 0;
            for (int i = 0; i < fullName.Length; i++)
            {
                char c = fullName[i];
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == ',' && depth == 0)
                {
                    typeName = fullName.Substring(0, i).Trim();
                    assemblyName = fullName.Substring(i + 1).Trim();
                    return;
                }
            }
            typeName = fullName.Trim();
            assemblyName = null;
        }

        internal Type Bind(string fullName)
        {
            string key = Normal(fullName);
            if (!bound.TryGetValue(key, out Type type))
            {
                type = binder.BindToType(key, debug);
                bound[key] = type;
            }
            return type;
        }

        internal string Name(Type type) => binder.BindToName(type, debug);

        internal static bool IsUnityObject(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.FullName == "UnityEngine.Object") return true;
            return false;
        }

        private sealed class BinderBridge : ISerializationBinder
        {
            private readonly OdinJson owner;
            public BinderBridge(OdinJson owner) { this.owner = owner; }

            public Type BindToType(string assemblyName, string typeName)
            {
                Type type = owner.Bind(assemblyName == null ? typeName : typeName + ", " + assemblyName);
                if (type == null) throw new JsonSerializationException("The binder refused the type " + typeName + ".");
                return type;
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                Split(owner.Name(serializedType), out typeName, out assemblyName);
            }
        }

        // Unity objects are not part of the data: they go through the context's external reference
        // resolvers when it has them, and are written as null otherwise. Delegates are written as null.
        private sealed class UnityObjectConverter : JsonConverter
        {
            private readonly OdinJson owner;
            public UnityObjectConverter(OdinJson owner) { this.owner = owner; }

            public override bool CanConvert(Type objectType) => IsUnityObject(objectType) || typeof(Delegate).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A delegate is lost here. Odin writes a delegate with a formatter of its own,
                // keeping its target and method.
                if (value is Delegate) writer.WriteNull();
                else if (value != null && owner.indexResolver != null && owner.indexResolver.CanReference(value, out int index))
                {
                    writer.WriteStartObject(); writer.WritePropertyName("$extIndex"); writer.WriteValue(index); writer.WriteEndObject();
                }
                else if (value != null && owner.guidResolver != null && owner.guidResolver.CanReference(value, out Guid guid))
                {
                    writer.WriteStartObject(); writer.WritePropertyName("$extGuid"); writer.WriteValue(guid.ToString()); writer.WriteEndObject();
                }
                else if (value != null && owner.stringResolver != null && owner.stringResolver.CanReference(value, out string id))
                {
                    writer.WriteStartObject(); writer.WritePropertyName("$extString"); writer.WriteValue(id); writer.WriteEndObject();
                }
                else writer.WriteNull();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                if (!(token is JObject obj)) return null;
                object value = null;
                if (obj["$extIndex"] != null && owner.indexResolver != null) owner.indexResolver.TryResolveReference((int)obj["$extIndex"], out value);
                else if (obj["$extGuid"] != null && owner.guidResolver != null) owner.guidResolver.TryResolveReference(Guid.Parse((string)obj["$extGuid"]), out value);
                else if (obj["$extString"] != null && owner.stringResolver != null) owner.stringResolver.TryResolveReference((string)obj["$extString"], out value);
                return value != null && objectType.IsInstanceOfType(value) ? value : null;
            }
        }
    }

    // Object graphs as Odin writes them: instance fields only, whatever their visibility.
    internal sealed class FieldsOnlyResolver : DefaultContractResolver
    {
        public FieldsOnlyResolver() { IgnoreSerializableInterface = true; }

        protected override JsonContract CreateContract(Type objectType)
        {
            Type type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            // A dictionary whose keys aren't simple values is kept as a list of key/value pairs.
            if (DictionaryTypes(type, out Type keyType) && !SimpleKey(keyType)) return CreateArrayContract(objectType);
            // Something enumerable that isn't a collection is an ordinary object.
            if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string) && !type.IsArray
                && !typeof(IList).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type)
                && !type.GetInterfaces().Any(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(ICollection<>)
                    || i.GetGenericTypeDefinition() == typeof(IDictionary<,>)))
                && type.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(ItemType(type)) }) == null)
                return CreateObjectContract(objectType);
            return base.CreateContract(objectType);
        }

        private static Type ItemType(Type type)
        {
            Type enumerable = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0] ?? typeof(object);
        }

        private static bool DictionaryTypes(Type type, out Type keyType)
        {
            keyType = null;
            Type dictionary = type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            if (dictionary == null) return false;
            keyType = dictionary.GetGenericArguments()[0];
            return true;
        }

        private static bool SimpleKey(Type type) =>
            type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(Guid);

        protected override JsonArrayContract CreateArrayContract(Type objectType)
        {
            JsonArrayContract contract = base.CreateArrayContract(objectType);
            // Newtonsoft can keep a reference only to a collection it fills through Add (not to an
            // array, nor to one built from a constructor such as a Queue).
            bool fillable = !objectType.IsArray && (typeof(IList).IsAssignableFrom(objectType)
                || objectType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)));
            if (!fillable) contract.IsReference = false;
            return contract;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            if (objectType.IsValueType) contract.IsReference = false;
            if (!objectType.IsValueType && !objectType.IsAbstract && !objectType.IsInterface
                && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
            {
                contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                contract.DefaultCreatorNonPublic = false;
            }
            else if (!objectType.IsValueType && contract.DefaultCreatorNonPublic)
            {
                ConstructorInfo ctor = objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                contract.DefaultCreator = () => ctor.Invoke(null);
                contract.DefaultCreatorNonPublic = false;
            }
            // Unity's ISerializationCallbackReceiver, called the way Odin calls it.
            Type receiver = objectType.GetInterfaces().FirstOrDefault(i => i.FullName == "UnityEngine.ISerializationCallbackReceiver");
            if (receiver != null)
            {
                MethodInfo before = receiver.GetMethod("OnBeforeSerialize"), after = receiver.GetMethod("OnAfterDeserialize");
                if (before != null) contract.OnSerializingCallbacks.Add((o, c) => before.Invoke(o, null));
                if (after != null) contract.OnDeserializedCallbacks.Add((o, c) => after.Invoke(o, null));
            }
            return contract;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = new List<JsonProperty>();
            var names = new HashSet<string>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type fieldType = field.FieldType;
                    // Delegate fields are skipped here and stay unset in a read or copied object.
                    // Odin serializes them through its delegate formatter.
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(fieldType) || fieldType.IsPointer
                        || fieldType.IsByRefLike || fieldType == typeof(IntPtr) || fieldType == typeof(UIntPtr)) continue;
                    JsonProperty property = base.CreateProperty(field, memberSerialization);
                    string name = field.Name;
                    if (!names.Add(name)) { name = t.Name + "." + field.Name; names.Add(name); }
                    property.PropertyName = name;
                    property.UnderlyingName = field.Name;
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.ShouldSerialize = null;
                    property.ShouldDeserialize = null;
                    property.ValueProvider = new ReflectionValueProvider(field);
                    properties.Add(property);
                }
            }
            return properties;
        }
    }
}
