/*
 * Decides which types the binary formatter may construct while reading a message. The assembly
 * name is first checked against two lists, and then the loaded type is checked recursively through
 * its element types and generic arguments.
 */
using System;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Restricts the binary deserialization of messages received from the network or a queue to the
    /// program's own types and plain framework values, so that no other object can be constructed
    /// </summary>
    public sealed class MessageBinder : System.Runtime.Serialization.SerializationBinder
    {
        static readonly string[] FrameworkAssemblies = { "mscorlib", "System", "System.Core", "System.Drawing" };
        static readonly string[] AllowedAssemblies = { "Common", "AspectAnalyzerCommon", "BiClusteringCommon", "MAPCommon", "NMFs", "EnsembleBiclustering", "ILNumerics" };

        public override Type BindToType(string assemblyName, string typeName)
        {
            string name = new System.Reflection.AssemblyName(assemblyName).Name;
            // Passing this first check is not enough for framework assemblies, whose types must
            // still pass IsPermitted below. The delegate holder is refused outright by its name.
            if ((!AllowedAssemblies.Contains(name) && !FrameworkAssemblies.Contains(name)) || typeName == "System.DelegateSerializationHolder")
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            // The true argument makes a type that cannot be loaded throw here instead of returning
            // null to the formatter.
            Type type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!IsPermitted(type))
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            return type;
        }

        private static bool IsPermitted(Type type)
        {
            if (type.HasElementType)
                return IsPermitted(type.GetElementType());
            if (typeof(Delegate).IsAssignableFrom(type))
                return false;
            // A closed generic passes only if its definition and every argument pass. For example,
            // List<int> passes, but Dictionary<string, Action> fails on its delegate argument.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsPermitted(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsPermitted);
            if (AllowedAssemblies.Contains(type.Assembly.GetName().Name))
                return true;
            if (type.IsPrimitive || type.IsEnum || type == typeof(object) || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type.FullName == "System.Drawing.Point")
                return true;
            // Any type in System.Collections.Generic passes. So does the open Nullable<>, which
            // lets Nullable<int> through the generic branch above.
            return type.Namespace == "System.Collections.Generic" || type == typeof(Nullable<>);
        }
    }
}
