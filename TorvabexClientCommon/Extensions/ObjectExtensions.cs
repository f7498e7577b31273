using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;

namespace Torvabex.Client.Common.Extensions
{
    /// <summary>General object helpers: deep copy and JSON text.</summary>
    public static class ObjectExtensions
    {
        private static readonly JsonSerializerSettings CopySettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>An independent copy of the same type, made through JSON.</summary>
        public static T DeepCopy<T>(this T obj)
        {
            if (obj == null)
            {
                return default;
            }

            // A sequence typed as a collection interface (e.g. a LINQ Where result) comes back as a List of the same items.
            Type type = typeof(T).IsInterface && typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T)) ? typeof(T) : obj.GetType();
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(obj, obj.GetType(), CopySettings), type, CopySettings);
        }

        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        /// <summary>True when the assembly of the object's type was built with the debugger's attribute (a debug build).</summary>
        public static bool IsDebug(this object obj)
        {
            return obj.GetType().Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITTrackingEnabled ?? false;
        }

        public static List<string> GetEnumNames<TEnum>(this object obj) where TEnum : struct, Enum
        {
            return Enum.GetNames<TEnum>().ToList();
        }
    }
}
