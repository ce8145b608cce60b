/*
 * Part of the FHIR object model stand-ins (stubs/Fhir.Stu3, stubs/Fhir.Dstu1), compiled into each:
 * writes and reads their resources as FHIR JSON by reflection. Element names are the property
 * names in camel case (a trailing underscore dropped), enums are written as FHIR codes
 * (EnteredInError as entered-in-error), a property typed Element or Resource is a choice written
 * with its type name (valueQuantity), and a resource carries its resourceType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Hl7.Fhir.Model;

namespace Hl7.Fhir.Serialization
{
    public static class FhirJson
    {
        private static readonly Dictionary<string, Type> Types = typeof(Resource).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && t.Namespace == typeof(Resource).Namespace && !t.IsNested)
            .ToDictionary(t => t.Name);

        private static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            ["FhirBoolean"] = "Boolean", ["FhirString"] = "String", ["FhirDateTime"] = "DateTime", ["ResourceReference"] = "Reference"
        };

        public static void Register(Type type) => Types[type.Name] = type;

        public static string Serialize(object value) => Write(value)?.ToJsonString();

        public static T Parse<T>(string json) => (T)Read(JsonNode.Parse(json), typeof(T));

        private static string TypeName(Type type) => TypeNames.TryGetValue(type.Name, out var name) ? name : type.Name;

        private static bool IsChoice(Type type) => type == typeof(Element) || type == typeof(object);

        private static string JsonName(PropertyInfo p) =>
            p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1).TrimEnd('_');

        private static IEnumerable<PropertyInfo> Properties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First())
                .OrderBy(p => Depth(p.DeclaringType));

        private static int Depth(Type type) => type == null ? 0 : 1 + Depth(type.BaseType);

        private static string Code(Enum value)
        {
            var text = new StringBuilder();
            foreach (var c in value.ToString())
            {
                if (char.IsUpper(c) && text.Length > 0)
                    text.Append('-');
                text.Append(char.ToLowerInvariant(c));
            }
            return text.ToString();
        }

        private static JsonNode Write(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s.Length == 0 ? null : JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case int i: return JsonValue.Create(i);
                case decimal d: return JsonValue.Create(d);
                case DateTimeOffset o: return JsonValue.Create(o.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
                case Uri u: return JsonValue.Create(u.OriginalString);
                case byte[] bytes: return JsonValue.Create(Convert.ToBase64String(bytes));
                case Enum e: return JsonValue.Create(Code(e));
                case IPrimitive p: return Write(p.ObjectValue);
                case IEnumerable list:
                    var array = new JsonArray();
                    foreach (var item in list)
                        if (Write(item) is JsonNode node) array.Add(node);
                    return array.Count == 0 ? null : array;
            }
            var json = new JsonObject();
            if (value is Resource)
                json["resourceType"] = TypeName(value.GetType());
            foreach (var property in Properties(value.GetType()))
            {
                var item = property.GetValue(value);
                var node = Write(item);
                if (node == null)
                    continue;
                var name = JsonName(property);
                if (IsChoice(property.PropertyType) && !(item is Resource))
                    name += TypeName(item.GetType());
                json[name] = node;
            }
            return json;
        }

        private static object Read(JsonNode node, Type type)
        {
            if (node == null)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return node.ToString();
            if (type == typeof(bool)) return node.GetValue<bool>();
            if (type == typeof(int)) return node.GetValue<int>();
            if (type == typeof(decimal)) return node.GetValue<decimal>();
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(node.ToString(), CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(node.ToString(), UriKind.RelativeOrAbsolute);
            if (type == typeof(byte[])) return Convert.FromBase64String(node.ToString());
            if (type.IsEnum) return Enum.GetValues(type).Cast<Enum>().First(e => Code(e) == node.ToString());
            if (typeof(IPrimitive).IsAssignableFrom(type))
            {
                var primitive = (IPrimitive)Activator.CreateInstance(type);
                primitive.ObjectValue = Read(node, primitive.ValueType);
                return primitive;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in node.AsArray())
                    list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            var obj = node.AsObject();
            if (obj.TryGetPropertyValue("resourceType", out var resourceType))
                type = Types.TryGetValue(resourceType.ToString(), out var known) ? known
                    : throw new FormatException($"Unknown resource type {resourceType}");
            else if (type.IsAbstract)
                type = type.Assembly.GetTypes().Single(t => t.IsSubclassOf(type) && !t.IsAbstract);
            var result = Activator.CreateInstance(type, true);
            var properties = Properties(type).ToList();
            foreach (var pair in obj)
            {
                if (pair.Key == "resourceType")
                    continue;
                var property = properties.FirstOrDefault(p => JsonName(p) == pair.Key);
                var valueType = property?.PropertyType;
                if (property == null)
                {
                    property = properties.FirstOrDefault(p => IsChoice(p.PropertyType) && pair.Key.StartsWith(JsonName(p)));
                    // A JSON element that matches no property, plain or choice, is skipped without
                    // notice here, whereas the Firely FHIR JSON parser reports an unknown element
                    // as an error unless its settings allow unknown members.
                    if (property == null)
                        continue;
                    var typeName = pair.Key.Substring(JsonName(property).Length);
                    valueType = TypeNames.FirstOrDefault(t => t.Value == typeName).Key is string alias ? Types[alias] : Types[typeName];
                }
                property.SetValue(result, Read(pair.Value, valueType));
            }
            return result;
        }
    }
}
