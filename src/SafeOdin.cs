/*
 * Deserializes Odin binary data with a binder that refuses types by namespace, by kind and through
 * their element and generic arguments. SafeOdin.Context builds a DeserializationContext with that
 * binder, and Deserialize reads a value with it.
 */
using System;
using System.Collections.Generic;
using Sirenix.Serialization;

namespace GK2Coop;

// Data from another machine may only name types outside the namespaces below:
// those types could run code or touch files while being rebuilt.
internal sealed class SafeBinder : DefaultSerializationBinder
{
    /// <summary>
    /// One shared instance, used by every context.
    /// </summary>
    public static readonly SafeBinder Instance = new SafeBinder();

    /// <summary>
    /// A namespace matches exactly or as a dotted prefix. "System.IO" refuses System.IO.Compression
    /// but not a namespace such as "System.IOExtra", and "Microsoft" refuses every Microsoft.*
    /// namespace.
    /// </summary>
    private static readonly string[] RefusedNamespaces = new string[]
    {
        "System.Diagnostics", "System.IO", "System.Reflection", "System.Runtime.Remoting",
        "System.Runtime.InteropServices", "System.Runtime.Serialization", "System.Security", "System.Net",
        "System.Threading", "System.Web", "System.Xml", "System.CodeDom", "System.Configuration",
        "System.Management", "System.Data", "System.Windows", "System.Resources", "System.Timers",
        "System.Linq.Expressions", "System.Dynamic", "System.Deployment", "System.Messaging",
        "System.Transactions", "System.EnterpriseServices", "System.ServiceModel",
        "System.ComponentModel.Design", "Microsoft", "Mono", "MonoMod", "HarmonyLib", "BepInEx",
        "UnityEngine.Networking"
    };

    /// <summary>
    /// Logs each refused name once, and at most 50 names.
    /// </summary>
    private static readonly HashSet<string> logged = new HashSet<string>();

    public override Type BindToType(string typeName, DebugContext debugContext = null)
    {
        // Base resolution comes first. A name it can't resolve returns null unchanged.
        Type type = base.BindToType(typeName, debugContext);
        if (type == null || Allowed(type, 0))
        {
            return type;
        }
        if (logged.Count < 50 && logged.Add(typeName))
        {
            CoopLog.Warn("Data from another game named the type " + typeName + ", which co-op never sends: left it out.");
        }
        // Returning null leaves the type unbound.
        return null;
    }

    private static bool Allowed(Type type, int depth)
    {
        // Nesting deeper than 8 is refused.
        if (depth > 8)
        {
            return false;
        }
        if (type.IsArray || type.IsPointer || type.IsByRef)
        {
            // Arrays and by-ref types are judged by their element type. Pointers are refused
            // outright.
            return !type.IsPointer && Allowed(type.GetElementType(), depth + 1);
        }
        if (typeof(Delegate).IsAssignableFrom(type))
        {
            // Delegates are refused in any namespace.
            return false;
        }
        if (type.IsGenericType)
        {
            // Every generic argument is checked, so List<System.IO.FileInfo> is refused through
            // its argument. The generic type's own namespace is still checked after.
            foreach (Type argument in type.GetGenericArguments())
            {
                if (!Allowed(argument, depth + 1))
                {
                    return false;
                }
            }
        }
        // A type in the global namespace gets "", which matches no entry.
        string ns = type.Namespace ?? "";
        foreach (string refused in RefusedNamespaces)
        {
            if (ns == refused || ns.StartsWith(refused + ".", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }
}

internal static class SafeOdin
{
    public static DeserializationContext Context()
    {
        return new DeserializationContext { Binder = SafeBinder.Instance };
    }

    public static T Deserialize<T>(byte[] bytes)
    {
        return SerializationUtility.DeserializeValue<T>(bytes, DataFormat.Binary, Context());
    }
}
