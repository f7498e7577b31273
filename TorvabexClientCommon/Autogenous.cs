using System.Reflection;
using System.Runtime.CompilerServices;

namespace Torvabex.Client.Common
{
    /// <summary>Marker of the types whose static constructor registers them (message factories, handlers, listeners).</summary>
    public interface IAutogenous
    {
    }

    public static class Autogenous
    {
        /// <summary>
        /// Runs the static constructor of every non-generic type implementing <see cref="IAutogenous"/> in the loaded
        /// assemblies and the assemblies they reference.
        /// </summary>
        public static void InitAutogenousObjects()
        {
            var assemblies = new Dictionary<string, Assembly>();
            var pending = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            if (Assembly.GetEntryAssembly() is Assembly entry)
            {
                pending.Enqueue(entry);
            }

            while (pending.Count > 0)
            {
                Assembly assembly = pending.Dequeue();
                if (IsFramework(assembly.GetName()) || !assemblies.TryAdd(assembly.FullName, assembly))
                {
                    continue;
                }

                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    if (!IsFramework(reference) && !assemblies.ContainsKey(reference.FullName))
                    {
                        try { pending.Enqueue(Assembly.Load(reference)); } catch (Exception) { }
                    }
                }
            }

            foreach (Assembly assembly in assemblies.Values)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

                foreach (Type type in types.Where(t => typeof(IAutogenous).IsAssignableFrom(t) && !t.ContainsGenericParameters))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }

        private static bool IsFramework(AssemblyName name)
        {
            return name.Name == "netstandard" || name.Name == "mscorlib"
                || name.Name.StartsWith("System.") || name.Name == "System" || name.Name.StartsWith("Microsoft.");
        }
    }
}
