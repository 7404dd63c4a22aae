// Working replacement for the compiler infrastructure's metadata model (Microsoft.Cci): a host
// that reads a PE with Mono.Cecil into a module, names, the platform's types, references to types,
// methods and fields, locals and parameters, and the readers and writers of symbols.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Microsoft.Cci
{
    public interface IName { string Value { get; } }

    public interface INameTable
    {
        IName GetNameFor(string name);
        IName Ctor { get; }
        IName Cctor { get; }
    }

    public sealed class NameTable : INameTable
    {
        sealed class Name : IName
        {
            public Name(string value) { Value = value; }
            public string Value { get; }
            public override string ToString() { return Value; }
        }

        private readonly Dictionary<string, IName> names = new Dictionary<string, IName>();

        public IName Ctor { get { return GetNameFor(".ctor"); } }
        public IName Cctor { get { return GetNameFor(".cctor"); } }

        public IName GetNameFor(string name)
        {
            IName result;
            if (!names.TryGetValue(name, out result))
                names[name] = result = new Name(name);
            return result;
        }
    }

    public interface IInternFactory { }

    public interface ITypeReference { }

    public interface INamespaceTypeReference : ITypeReference { }

    /// <summary>A type by its full name; the writer imports it into the module it writes.</summary>
    public class TypeReference : INamespaceTypeReference
    {
        internal readonly Func<ModuleDefinition, Mono.Cecil.TypeReference> Import;
        /// <summary>The runtime's type, where the reference was made from one.</summary>
        internal Type RuntimeType;

        public TypeReference(string fullName, Func<ModuleDefinition, Mono.Cecil.TypeReference> import)
        {
            FullName = fullName;
            Import = import;
        }

        internal static TypeReference Of(Mono.Cecil.TypeReference type)
        {
            return new TypeReference(type.FullName, module => type.Module == module ? type : module.ImportReference(type));
        }

        internal static TypeReference Of(Type type)
        {
            return new TypeReference(type.FullName, module => module.ImportReference(type)) { RuntimeType = type };
        }

        public string FullName { get; }
        public override string ToString() { return FullName; }
        public override bool Equals(object obj) { var other = obj as TypeReference; return other != null && other.FullName == FullName; }
        public override int GetHashCode() { return FullName.GetHashCode(); }
    }

    public interface IPlatformType
    {
        INamespaceTypeReference SystemBoolean { get; }
        INamespaceTypeReference SystemInt32 { get; }
        INamespaceTypeReference SystemInt64 { get; }
        INamespaceTypeReference SystemInt16 { get; }
        INamespaceTypeReference SystemInt8 { get; }
        INamespaceTypeReference SystemFloat32 { get; }
        INamespaceTypeReference SystemFloat64 { get; }
        INamespaceTypeReference SystemString { get; }
        INamespaceTypeReference SystemObject { get; }
        INamespaceTypeReference SystemVoid { get; }
    }

    /// <summary>The core library's types, by namespace and name.</summary>
    public class PlatformType : IPlatformType
    {
        /// <summary>
        /// The host argument is ignored, so every reference comes from the core library of the
        /// running runtime (typeof(object).Assembly); the library's PlatformType takes its core
        /// assembly from the host.
        /// </summary>
        public PlatformType(IMetadataHost host) { }

        /// <summary>The core library, where the references below are looked up.</summary>
        public IAssemblyReference CoreAssemblyRef { get { return CoreAssembly.Reference; } }

        public INamespaceTypeReference CreateReference(IAssemblyReference assembly, params string[] names)
        {
            return CreateReference(assembly, 0, names);
        }

        public INamespaceTypeReference CreateReference(IAssemblyReference assembly, int genericParameterCount, params string[] names)
        {
            string fullName = string.Join(".", names) + (genericParameterCount > 0 ? "`" + genericParameterCount : "");
            // GetType with throwOnError true throws for a name the running core library lacks, and
            // an assembly other than CoreAssembly fails the cast; the library's CreateReference
            // only builds a reference without looking the type up. For example, names "System",
            // "Collections", "Generic", "List" with a count of 1 are looked up as
            // "System.Collections.Generic.List`1".
            Type type = ((CoreAssembly)assembly).Assembly.GetType(fullName, true);
            return TypeReference.Of(type);
        }

        public INamespaceTypeReference SystemBoolean { get { return TypeReference.Of(typeof(bool)); } }
        public INamespaceTypeReference SystemInt32 { get { return TypeReference.Of(typeof(int)); } }
        public INamespaceTypeReference SystemInt64 { get { return TypeReference.Of(typeof(long)); } }
        public INamespaceTypeReference SystemInt16 { get { return TypeReference.Of(typeof(short)); } }
        public INamespaceTypeReference SystemInt8 { get { return TypeReference.Of(typeof(sbyte)); } }
        public INamespaceTypeReference SystemFloat32 { get { return TypeReference.Of(typeof(float)); } }
        public INamespaceTypeReference SystemFloat64 { get { return TypeReference.Of(typeof(double)); } }
        public INamespaceTypeReference SystemString { get { return TypeReference.Of(typeof(string)); } }
        public INamespaceTypeReference SystemObject { get { return TypeReference.Of(typeof(object)); } }
        public INamespaceTypeReference SystemVoid { get { return TypeReference.Of(typeof(void)); } }
    }

    public interface IAssemblyReference { }

    sealed class CoreAssembly : IAssemblyReference
    {
        public static readonly CoreAssembly Reference = new CoreAssembly();
        public System.Reflection.Assembly Assembly { get { return typeof(object).Assembly; } }
    }

    public interface IMethodReference
    {
        ITypeReference Type { get; }
    }

    public enum CallingConvention { Default = 0, Generic = 0x10, HasThis = 0x20, ExplicitThis = 0x40 }

    public enum TypeMemberVisibility { Default, Private, FamilyAndAssembly, Assembly, Family, FamilyOrAssembly, Public }

    /// <summary>A method; the writer imports it into the module it writes.</summary>
    public class MethodReference : IMethodReference
    {
        internal readonly Func<ModuleDefinition, Mono.Cecil.MethodReference> Import;

        /// <summary>The method of the containing type with that name and those parameter types.</summary>
        public MethodReference(IMetadataHost host, ITypeReference containingType, CallingConvention callingConvention, ITypeReference returnType,
            IName name, ushort genericParameterCount, params ITypeReference[] parameterTypes)
        {
            Name = name.Value;
            Type = returnType;
            // The calling convention and generic parameter count are not kept, and the containing
            // type and parameter types must be this stub's TypeReference or the casts throw; the
            // library's MethodReference records both values and accepts any type reference.
            var owner = (TypeReference)containingType;
            var parameters = parameterTypes.Cast<TypeReference>().ToArray();
            Import = module =>
            {
                if (owner.RuntimeType != null && parameters.All(p => p.RuntimeType != null))
                {
                    Type[] types = parameters.Select(p => p.RuntimeType).ToArray();
                    System.Reflection.MethodBase method = Name == ".ctor" ? (System.Reflection.MethodBase)owner.RuntimeType.GetConstructor(types) : owner.RuntimeType.GetMethod(Name, types);
                    return module.ImportReference(method);
                }
                Mono.Cecil.TypeDefinition definition = owner.Import(module).Resolve();
                Mono.Cecil.MethodDefinition found = definition.Methods.First(m => m.Name == Name && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameters.Select(p => p.FullName)));
                return module.ImportReference(found);
            };
        }

        internal MethodReference(Mono.Cecil.MethodReference method)
        {
            Name = method.Name;
            Type = TypeReference.Of(method.ReturnType);
            Import = module => method.Module == module ? method : module.ImportReference(method);
        }

        public string Name { get; }
        public ITypeReference Type { get; }
        public override string ToString() { return Name; }
    }

    public interface IFieldReference { }

    public class FieldReference : IFieldReference
    {
        internal readonly Func<ModuleDefinition, Mono.Cecil.FieldReference> Import;
        internal readonly bool IsStatic;

        internal FieldReference(Mono.Cecil.FieldReference field, bool isStatic)
        {
            Name = field.Name;
            IsStatic = isStatic;
            Import = module => field.Module == module ? field : module.ImportReference(field);
        }

        public string Name { get; }
        public override string ToString() { return Name; }
    }

    public interface ILocalDefinition { ITypeReference Type { get; } }

    public interface IParameterDefinition { IName Name { get; } ITypeReference Type { get; } }

    /// <summary>A method's parameter, by its position in the signature.</summary>
    public sealed class ParameterDefinition : IParameterDefinition
    {
        internal ParameterDefinition(IName name, ITypeReference type, int index) { Name = name; Type = type; Index = index; }
        public IName Name { get; }
        public ITypeReference Type { get; }
        internal int Index { get; }
        public override string ToString() { return Name.Value; }
    }

    public interface IUnit
    {
        string Location { get; }
    }

    public interface IUnitNamespace { }
    public interface INamespaceMember { }

    public interface IGenericMethodParameter { IName Name { get; } }

    public interface IMethodBody
    {
        bool LocalsAreZeroed { get; }
    }

    public interface ISourceMethodBody : IMethodBody
    {
        IBlockStatement Block { get; }
    }

    public interface IFieldDefinition
    {
        bool IsStatic { get; }
    }

    public interface IMethodDefinition
    {
        IName Name { get; }
        ITypeReference Type { get; }
        bool IsStatic { get; }
        bool IsVirtual { get; }
        bool IsAbstract { get; }
        bool IsGeneric { get; }
        TypeMemberVisibility Visibility { get; }
        IEnumerable<IGenericMethodParameter> GenericParameters { get; }
        IEnumerable<IParameterDefinition> Parameters { get; }
    }

    public interface ITypeDefinition : ITypeReference
    {
        IEnumerable<IFieldDefinition> Fields { get; }
    }

    public interface IModule : IUnit { }

    public interface IAssembly : IModule { }

    public static class Dummy
    {
        sealed class DummyUnit : IAssembly { public string Location { get { return ""; } } }
        public static readonly IModule Module = new DummyUnit();
        public static readonly IAssembly Assembly = new DummyUnit();
    }

    public interface IMetadataHost
    {
        INameTable NameTable { get; }
        IPlatformType PlatformType { get; }
        IInternFactory InternFactory { get; }
    }

    public interface ISourceLocationProvider { }
    public interface ILocalScopeProvider { }

    /// <summary>Debug symbols of a module, read by Mono.Cecil's symbol reader.</summary>
    public class PdbReader : ISourceLocationProvider, ILocalScopeProvider, IDisposable
    {
        /// <summary>
        /// The host is ignored, and the stream is read only when ReadSymbols runs, as a portable
        /// PDB through Mono.Cecil; the library's PdbReader reads the Windows PDB format.
        /// </summary>
        public PdbReader(Stream pdbStream, IMetadataHost host) { Stream = pdbStream; }
        internal Stream Stream { get; }

        internal void ReadSymbols(ModuleDefinition module)
        {
            module.ReadSymbols(new Mono.Cecil.Cil.PortablePdbReaderProvider().GetSymbolReader(module, Stream));
        }

        public void Dispose() { Stream.Dispose(); }
    }

    /// <summary>Where the writer puts the symbols of the module it writes.</summary>
    public class PdbWriter : IDisposable
    {
        /// <summary>
        /// The source location provider is ignored and Dispose does nothing, so only the file name
        /// is kept; the library's PdbWriter writes the symbol file itself.
        /// </summary>
        public PdbWriter(string fileName, ISourceLocationProvider sourceLocationProvider) { FileName = fileName; }
        internal string FileName { get; }
        public void Dispose() { }
    }

    public static class PeReader
    {
        /// <summary>Reads PE files into modules with Mono.Cecil.</summary>
        public class DefaultHost : IMetadataHost
        {
            public DefaultHost() : this(new NameTable()) { }
            public DefaultHost(INameTable nameTable) { NameTable = nameTable; }

            public INameTable NameTable { get; }
            public IInternFactory InternFactory { get; } = new Factory();
            public IPlatformType PlatformType { get { return platformType ?? (platformType = GetPlatformType()); } }
            private IPlatformType platformType;

            protected virtual IPlatformType GetPlatformType() { return new PlatformType(this); }

            /// <summary>The module or assembly in the file; Dummy.Module when it holds none or is missing.</summary>
            public IUnit LoadUnitFrom(string location)
            {
                try
                {
                    var resolver = new DefaultAssemblyResolver();
                    resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(location)));
                    var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(location)),
                        new ReaderParameters(ReadingMode.Deferred) { AssemblyResolver = resolver });
                    return new MutableCodeModel.Module(module, location, this);
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    return Dummy.Module;
                }
            }

            sealed class Factory : IInternFactory { }
        }
    }
}
