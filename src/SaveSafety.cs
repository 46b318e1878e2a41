/*
 * Deserializes received data through a binder that refuses certain types. SafeOdin builds a
 * deserialization context that carries the single SafeBinder. Each type name in the payload is
 * resolved by the default binder first, then checked by Allowed, which walks array elements and
 * generic arguments. A refused type becomes null in the result.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;

namespace GK2Coop
{
    /// <summary>
    /// Odin reads a type's assembly out of the payload and loads it. Types from dangerous
    /// namespaces, and delegates, are refused: left out, they deserialize as null.
    /// </summary>
    internal sealed class SafeBinder : DefaultSerializationBinder
    {
        public static readonly SafeBinder Instance = new SafeBinder();

        /// <summary>
        /// Matched against a type's namespace either exactly or as a prefix followed by a dot, so
        /// "System.IO" covers System.IO.Compression but not a namespace such as System.IOx.
        /// </summary>
        private static readonly string[] RefusedNamespaces =
        {
            "System.Diagnostics", "System.IO", "System.Reflection", "System.Runtime.Remoting",
            "System.Runtime.InteropServices", "System.Runtime.Serialization", "System.Security",
            "System.Net", "System.Threading", "System.Web", "System.Xml",
            "System.CodeDom", "System.Configuration", "System.Management", "System.Data",
            "System.Windows", "System.Resources", "System.Timers", "System.Linq.Expressions",
            "System.Dynamic", "System.Deployment", "System.Messaging", "System.Transactions",
            "System.EnterpriseServices", "System.ServiceModel", "System.ComponentModel.Design",
            "Microsoft", "Mono", "MonoMod", "HarmonyLib", "BepInEx", "UnityEngine.Networking"
        };

        /// <summary>
        /// Each refused type name is logged once, and logging stops after 50 distinct names.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        public override Type BindToType(string typeName, DebugContext debugContext = null)
        {
            Type type = base.BindToType(typeName, debugContext);
            // A name the default binder can't resolve comes back null and is passed through
            // unchanged.
            if (type == null || Allowed(type, 0))
            {
                return type;
            }

            if (logged.Count < 50 && logged.Add(typeName))
            {
                CoopLog.Warn("Data from another game named the type " + typeName +
                             ", which co-op never sends: left it out.");
            }

            return null;
        }

        private static bool Allowed(Type type, int depth)
        {
            // Nesting deeper than eight levels of elements or generic arguments is refused
            // outright.
            if (depth > 8)
            {
                return false;
            }

            // Pointers are refused, while arrays and by-ref types are judged by their element
            // type, so int[][] is allowed but an array of System.Diagnostics.Process is not.
            if (type.IsArray || type.IsPointer || type.IsByRef)
            {
                return !type.IsPointer && Allowed(type.GetElementType(), depth + 1);
            }

            // Delegates could point at arbitrary code, so none are let in.
            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }

            if (type.IsGenericType)
            {
                foreach (Type argument in type.GetGenericArguments())
                {
                    if (!Allowed(argument, depth + 1))
                    {
                        return false;
                    }
                }
            }

            // A type in the global namespace has a null Namespace, which is checked as an empty
            // string and matches no entry.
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

        /// <summary>
        /// Every call builds a fresh context, and all contexts share the one binder.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes)
        {
            return SerializationUtility.DeserializeValue<T>(bytes, DataFormat.Binary, Context());
        }
    }
}
