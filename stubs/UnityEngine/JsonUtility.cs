// Stand-in for the Unity engine: JsonUtility in Unity's format, handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    // Public and [SerializeField] fields, no properties, enums as numbers; a missing field keeps its constructed value.
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        /// <summary>
        /// An array or list is written here as a JSON array; Unity's JsonUtility handles only
        /// objects at the top level and writes {} for them.
        /// </summary>
        public static string ToJson(object obj) => obj is null ? "" : JsonConvert.SerializeObject(obj, settings);

        // Text that cannot be read throws ArgumentException.
        public static T FromJson<T>(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) { throw new JsonReaderException("The document is empty."); }
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        internal static bool Serialized(FieldInfo field) => !field.IsStatic && !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && Storable(field.FieldType, false);

        // Types Unity stores: plain values, objects, [Serializable] types, and one level of arrays or lists of them.
        private static bool Storable(Type type, bool element)
        {
            if (type.IsArray) { return !element && type.GetArrayRank() == 1 && Storable(type.GetElementType(), true); }
            if (type.IsGenericType) { return !element && type.GetGenericTypeDefinition() == typeof(List<>) && Storable(type.GetGenericArguments()[0], true); }
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
                type.IsDefined(typeof(SerializableAttribute), false);
        }

        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType) { chain.Insert(0, type); }
                return chain.SelectMany(type => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(Serialized).Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                property.ValueProvider = new Blank(property.ValueProvider, ((FieldInfo)member).FieldType);
                return property;
            }
        }

        // Unity writes a missing string as "" and a missing array or list as [].
        private sealed class Blank : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public Blank(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }

            public void SetValue(object target, object value) => inner.SetValue(target, value);

            public object GetValue(object target) => inner.GetValue(target) ?? (type == typeof(string) ? "" : type.IsArray ?
                Array.CreateInstance(type.GetElementType(), 0) : type.IsGenericType ? Activator.CreateInstance(type) : null);
        }
    }
}
