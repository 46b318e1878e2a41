// Stand-in of the Odin serializer (not Odin): serialization contexts, binders and their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sirenix.Serialization
{
    public enum DataFormat { Binary = 0, JSON = 1, Nodes = 2 }

    /// <summary>
    /// Empty in this stub; Odin's DebugContext carries a logger and the logging and error-handling
    /// policies.
    /// </summary>
    public class DebugContext { }

    /// <summary>
    /// Holds only a debug context here; Odin's config also carries the serialization policy and
    /// other settings.
    /// </summary>
    public class SerializationConfig
    {
        public DebugContext DebugContext = new DebugContext();
    }

    public interface IExternalIndexReferenceResolver
    {
        bool CanReference(object value, out int index);
        bool TryResolveReference(int index, out object value);
    }

    public interface IExternalStringReferenceResolver
    {
        bool CanReference(object value, out string id);
        bool TryResolveReference(string id, out object value);
    }

    public interface IExternalGuidReferenceResolver
    {
        bool CanReference(object value, out Guid guid);
        bool TryResolveReference(Guid guid, out object value);
    }

    public abstract class TwoWaySerializationBinder
    {
        public static readonly TwoWaySerializationBinder Default = new DefaultSerializationBinder();
        public abstract string BindToName(Type type, DebugContext debugContext = null);
        public abstract Type BindToType(string typeName, DebugContext debugContext = null);
    }

    public class DefaultSerializationBinder : TwoWaySerializationBinder
    {
        public override string BindToName(Type type, DebugContext debugContext = null)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        // The name as BindToName writes it ("Full.Name, Assembly"); an assembly is found among the
        // loaded ones by its simple name, whatever version the name carries.
        public override Type BindToType(string typeName, DebugContext debugContext = null)
        {
            // The debug context is ignored here, so a type that can't be found just gives null;
            // Odin's binder also logs a warning through the debug context.
            if (string.IsNullOrEmpty(typeName)) return null;
            try
            {
                return Type.GetType(typeName, FindAssembly, FindType, false);
            }
            catch (Exception) { return null; }
        }

        private static Assembly FindAssembly(AssemblyName name)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            Assembly found = loaded.FirstOrDefault(a => a.GetName().Name == name.Name);
            if (found != null) return found;
            try { return Assembly.Load(name.Name); } catch (Exception) { return null; }
        }

        private static Type FindType(Assembly assembly, string name, bool ignoreCase)
        {
            if (assembly != null) return assembly.GetType(name, false, ignoreCase);
            Type type = Type.GetType(name, false, ignoreCase);
            if (type != null) return type;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = a.GetType(name, false, ignoreCase);
                if (type != null) return type;
            }
            return null;
        }
    }

    public sealed class SerializationContext
    {
        public TwoWaySerializationBinder Binder { get; set; } = TwoWaySerializationBinder.Default;
        public SerializationConfig Config { get; set; } = new SerializationConfig();
        public IExternalIndexReferenceResolver IndexReferenceResolver { get; set; }
        public IExternalStringReferenceResolver StringReferenceResolver { get; set; }
        public IExternalGuidReferenceResolver GuidReferenceResolver { get; set; }
    }

    public sealed class DeserializationContext
    {
        public TwoWaySerializationBinder Binder { get; set; } = TwoWaySerializationBinder.Default;
        public SerializationConfig Config { get; set; } = new SerializationConfig();
        public IExternalIndexReferenceResolver IndexReferenceResolver { get; set; }
        public IExternalStringReferenceResolver StringReferenceResolver { get; set; }
        public IExternalGuidReferenceResolver GuidReferenceResolver { get; set; }
    }
}
