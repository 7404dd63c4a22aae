// Stand-in for the exploration engine's metadata (Microsoft.ExtendedReflection.Metadata): types,
// methods and code locations over System.Reflection, each reflection member mapped to one object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.ExtendedReflection.Metadata
{
    public sealed class TypeDefinition
    {
        internal TypeDefinition(Type type) { Type = type; }
        public Type Type { get; }
        public string ShortName { get { return Type.Name; } }
        public string FullName { get { return Type.FullName; } }

        const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public IEnumerable<MethodDefinition> DeclaredInstanceMethods
        {
            get { return Type.GetMethods(Declared | BindingFlags.Instance).Select(MetadataFromReflection.GetMethodDefinition); }
        }

        public IEnumerable<MethodDefinition> DeclaredStaticMethods
        {
            get { return Type.GetMethods(Declared | BindingFlags.Static).Select(MetadataFromReflection.GetMethodDefinition); }
        }

        public override string ToString() { return FullName; }
    }

    public sealed class MethodDefinition
    {
        internal MethodDefinition(MethodBase method, int globalIndex) { MethodBase = method; GlobalIndex = globalIndex; }
        public MethodBase MethodBase { get; }

        /// <summary>A number unique to the method in this process.</summary>
        public int GlobalIndex { get; }
        public string ShortName { get { return MethodBase.Name; } }
        public string FullName
        {
            get
            {
                return MethodBase.DeclaringType.FullName + "." + MethodBase.Name + "("
                    + string.Join(", ", MethodBase.GetParameters().Select(p => p.ParameterType.FullName)) + ")";
            }
        }

        public bool TryGetDeclaringType(out TypeDefinition type)
        {
            type = MethodBase.DeclaringType == null ? null : MetadataFromReflection.GetTypeDefinition(MethodBase.DeclaringType);
            return type != null;
        }

        public override string ToString() { return FullName; }
    }

    /// <summary>A method as it is called.</summary>
    public sealed class Method
    {
        internal Method(MethodDefinition definition) { Definition = definition; }
        public MethodDefinition Definition { get; }
        public string ShortName { get { return Definition.ShortName; } }
        public string FullName { get { return Definition.FullName; } }
        public override string ToString() { return FullName; }
    }

    public sealed class TypeEx
    {
        internal TypeEx(Type type) { Type = type; }
        public Type Type { get; }

        public Method GetMethod(string name, params TypeEx[] parameterTypes)
        {
            MethodInfo method = Type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
                null, parameterTypes.Select(t => t.Type).ToArray(), null);
            return method == null ? null : MetadataFromReflection.GetMethod(method);
        }

        public override string ToString() { return Type.FullName; }
    }

    public static class SystemTypes
    {
        public static readonly TypeEx Bool = MetadataFromReflection.GetType(typeof(bool));
    }

    public static class MetadataFromReflection
    {
        static readonly Dictionary<MethodBase, MethodDefinition> methods = new Dictionary<MethodBase, MethodDefinition>();
        static readonly Dictionary<Type, TypeDefinition> types = new Dictionary<Type, TypeDefinition>();

        public static TypeDefinition GetTypeDefinition(Type type)
        {
            lock (types)
            {
                TypeDefinition definition;
                if (!types.TryGetValue(type, out definition))
                    types[type] = definition = new TypeDefinition(type);
                return definition;
            }
        }

        public static TypeEx GetType(Type type) { return new TypeEx(type); }

        public static MethodDefinition GetMethodDefinition(MethodBase method)
        {
            lock (methods)
            {
                MethodDefinition definition;
                if (!methods.TryGetValue(method, out definition))
                    methods[method] = definition = new MethodDefinition(method, methods.Count + 1);
                return definition;
            }
        }

        public static Method GetMethod(MethodBase method) { return new Method(GetMethodDefinition(method)); }
    }

    /// <summary>An IL offset in a method.</summary>
    public struct CodeLocation : IEquatable<CodeLocation>
    {
        public CodeLocation(MethodDefinition method, int offset) { Method = method; Offset = offset; }
        public MethodDefinition Method { get; }
        public int Offset { get; }

        public bool Equals(CodeLocation other) { return Method == other.Method && Offset == other.Offset; }
        public override bool Equals(object obj) { return obj is CodeLocation && Equals((CodeLocation)obj); }
        public override int GetHashCode() { return (Method == null ? 0 : Method.GlobalIndex) * 397 ^ Offset; }
        public override string ToString() { return (Method == null ? "?" : Method.ShortName) + ":" + Offset.ToString("x4"); }
    }

    /// <summary>One side of a branch: the method and a label that tells the side.</summary>
    public struct CodeBranch : IEquatable<CodeBranch>
    {
        public CodeBranch(MethodDefinition method, int branchLabel) { Method = method; BranchLabel = branchLabel; }
        public MethodDefinition Method { get; }
        public int BranchLabel { get; }

        public bool Equals(CodeBranch other) { return Method == other.Method && BranchLabel == other.BranchLabel; }
        public override bool Equals(object obj) { return obj is CodeBranch && Equals((CodeBranch)obj); }
        public override int GetHashCode() { return (Method == null ? 0 : Method.GlobalIndex) * 397 ^ BranchLabel; }
        public static bool operator ==(CodeBranch a, CodeBranch b) { return a.Equals(b); }
        public static bool operator !=(CodeBranch a, CodeBranch b) { return !a.Equals(b); }
    }

    public interface ICallStackTrace { }
}

namespace Microsoft.ExtendedReflection.Metadata.Names
{
    public class Name
    {
        public Name(string text) { Text = text; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }
}
