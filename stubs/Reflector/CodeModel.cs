// Stand-in for the decompiler program's code model (Reflector.CodeModel): IAssemblyManager reads
// the real file with Mono.Cecil into declarations; types print as C# names. Declarations read
// from the same file are equal across loads and managers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Reflector.CodeModel.Memory;

namespace Reflector
{
    public interface ITranslator
    {
        Reflector.CodeModel.IMethodDeclaration TranslateMethodDeclaration(Reflector.CodeModel.IMethodDeclaration value);
    }

    public interface ITranslatorManager
    {
        ITranslator CreateDisassembler(string optimization, string language);
    }
}

namespace Reflector.CodeModel
{
    public interface IType { }

    public interface ITypeReference : IType
    {
        string Name { get; }
        string Namespace { get; }
    }

    public interface IMethodReturnType
    {
        IType Type { get; }
    }

    public interface IMemberReference
    {
        string Name { get; }
        IType DeclaringType { get; }
    }

    public interface IParameterDeclaration
    {
        string Name { get; }
        IType ParameterType { get; }
    }

    public interface IParameterReference
    {
        IParameterDeclaration Resolve();
    }

    public interface IParameterDeclarationCollection : IList<IParameterDeclaration>, IEnumerable { }

    public interface IMethodReference : IMemberReference
    {
        IMethodReturnType ReturnType { get; }
        IParameterDeclarationCollection Parameters { get; }
    }

    public interface IMethodDeclaration : IMethodReference
    {
        object Body { get; }
    }

    public interface IFieldReference : IMemberReference
    {
        IType FieldType { get; }
    }

    public interface IFieldDeclaration : IFieldReference { }

    public interface IPropertyReference : IMemberReference
    {
        IType PropertyType { get; }
        IPropertyDeclaration Resolve();
    }

    public interface IPropertyDeclaration : IPropertyReference { }

    public interface ITypeDeclaration : ITypeReference
    {
        bool Interface { get; }
        ITypeReference BaseType { get; }
        IList<IMethodDeclaration> Methods { get; }
    }

    public interface IInstruction
    {
        int Offset { get; }
        int Code { get; }
        object Value { get; }
    }

    public interface IMethodBody
    {
        IList<IInstruction> Instructions { get; }
    }

    public interface IAssembly
    {
        string Name { get; }
        string Location { get; }
        IList<IModule> Modules { get; }
    }

    public interface IAssemblyReference
    {
        string Name { get; }
        IAssembly Resolve();
    }

    public interface IModule
    {
        IList<ITypeDeclaration> Types { get; }
        IList<IAssemblyReference> AssemblyReferences { get; }
    }

    public interface IAssemblyManager
    {
        IAssembly LoadFile(string fileName);
        void Unload(IAssembly value);
    }

    sealed class AssemblyManager : IAssemblyManager
    {
        private readonly List<IAssembly> assemblies = new List<IAssembly>();

        /// <summary>The assembly in the file; null when the file holds none.</summary>
        public IAssembly LoadFile(string fileName)
        {
            string location = Path.GetFullPath(fileName);
            if (!File.Exists(location))
                throw new FileNotFoundException("no such file", location);
            try
            {
                return Load(location);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }

        IAssembly Load(string location)
        {
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(location));
            var assembly = new Memory.AssemblyDeclaration(AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(location)),
                new ReaderParameters(ReadingMode.Immediate) { AssemblyResolver = resolver }), location, this);
            assemblies.Add(assembly);
            return assembly;
        }

        public void Unload(IAssembly value) { assemblies.Remove(value); }
    }
}

namespace Reflector.CodeModel.Memory
{
    /// <summary>Prints Cecil's types as C# names.</summary>
    static class CSharpNames
    {
        /// <summary>The C# keyword of each type that has one, by its full name.</summary>
        internal static readonly Dictionary<string, string> Keywords = new Dictionary<string, string>
        {
            { "System.Int32", "int" }, { "System.UInt32", "uint" }, { "System.Int16", "short" }, { "System.UInt16", "ushort" },
            { "System.Int64", "long" }, { "System.UInt64", "ulong" }, { "System.Byte", "byte" }, { "System.SByte", "sbyte" },
            { "System.Boolean", "bool" }, { "System.Char", "char" }, { "System.String", "string" }, { "System.Object", "object" },
            { "System.Single", "float" }, { "System.Double", "double" }, { "System.Decimal", "decimal" }, { "System.Void", "void" },
        };

        public static string Of(Mono.Cecil.TypeReference type)
        {
            string keyword;
            if (Keywords.TryGetValue(type.FullName, out keyword))
                return keyword;
            var array = type as Mono.Cecil.ArrayType;
            if (array != null)
                return Of(array.ElementType) + "[" + new string(',', array.Rank - 1) + "]";
            var byReference = type as ByReferenceType;
            if (byReference != null)
                return Of(byReference.ElementType) + "&";
            var generic = type as GenericInstanceType;
            string name = type.Name;
            int tick = name.IndexOf('`');
            if (tick >= 0)
                name = name.Substring(0, tick);
            return generic == null ? name : name + "<" + string.Join(", ", generic.GenericArguments.Select(Of)) + ">";
        }

        public static string Of(Mono.Cecil.MethodReference method)
        {
            return Of(method.DeclaringType) + "." + method.Name + "(" + string.Join(", ", method.Parameters.Select(p => Of(p.ParameterType))) + ")";
        }
    }


    public sealed class AssemblyDeclaration : IAssembly
    {
        internal AssemblyDeclaration(AssemblyDefinition definition, string location, IAssemblyManager manager)
        {
            Name = definition.Name.Name;
            Location = location;
            Modules = definition.Modules.Select(m => (IModule)new ModuleDeclaration(m, location, manager)).ToList();
        }

        public string Name { get; }
        public string Location { get; }
        public IList<IModule> Modules { get; }
        public override string ToString() { return Name; }
    }

    sealed class ModuleDeclaration : IModule
    {
        public ModuleDeclaration(ModuleDefinition module, string location, IAssemblyManager manager)
        {
            Name = module.Name;
            Types = module.Types.Select(t => (ITypeDeclaration)new TypeDeclaration(t, location)).ToList();
            AssemblyReferences = module.AssemblyReferences.Select(r => (IAssemblyReference)new AssemblyReference(r, module, manager)).ToList();
        }

        public string Name { get; }
        public IList<ITypeDeclaration> Types { get; }
        public IList<IAssemblyReference> AssemblyReferences { get; }
        public override string ToString() { return Name; }
    }

    sealed class AssemblyReference : IAssemblyReference
    {
        private readonly AssemblyNameReference reference;
        private readonly ModuleDefinition module;
        private readonly IAssemblyManager manager;

        public AssemblyReference(AssemblyNameReference reference, ModuleDefinition module, IAssemblyManager manager)
        {
            this.reference = reference;
            this.module = module;
            this.manager = manager;
        }

        public string Name { get { return reference.Name; } }

        /// <summary>The referenced assembly, loaded into the same manager; null when it is not found.</summary>
        public IAssembly Resolve()
        {
            try
            {
                string file = module.AssemblyResolver.Resolve(reference).MainModule.FileName;
                return manager.LoadFile(file);
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        public override string ToString() { return reference.FullName; }
    }

    /// <summary>A type by namespace and name; prints as its C# name.</summary>
    public class TypeReference : ITypeReference
    {
        private readonly string display;

        public TypeReference(string @namespace, string name, string display)
        {
            Namespace = @namespace;
            Name = name;
            this.display = display;
        }

        internal static IType Of(Mono.Cecil.TypeReference reference)
        {
            if (reference == null)
                return null;
            var array = reference as Mono.Cecil.ArrayType;
            if (array != null)
                return new ArrayType(CSharpNames.Of(reference));
            var outer = reference;
            while (outer.DeclaringType != null)
                outer = outer.DeclaringType;
            int tick = reference.Name.IndexOf('`');
            return new TypeReference(outer.Namespace, tick < 0 ? reference.Name : reference.Name.Substring(0, tick), CSharpNames.Of(reference));
        }

        public string Name { get; }
        public string Namespace { get; }
        public override string ToString() { return display; }
        public override bool Equals(object obj) { var other = obj as TypeReference; return other != null && other.Namespace == Namespace && other.display == display; }
        public override int GetHashCode() { return display.GetHashCode(); }
    }

    /// <summary>An array type; it is not a type reference.</summary>
    public sealed class ArrayType : IType
    {
        private readonly string display;
        public ArrayType(string display) { this.display = display; }
        public override string ToString() { return display; }
    }

    public sealed class TypeDeclaration : ITypeDeclaration
    {
        private readonly TypeDefinition definition;
        private readonly string location;

        internal TypeDeclaration(TypeDefinition definition, string location)
        {
            this.definition = definition;
            this.location = location;
            Methods = definition.Methods.Select(m => (IMethodDeclaration)new MethodDeclaration(m, location, this)).ToList();
        }

        public string Name { get { return definition.Name; } }
        public string Namespace { get { return ((ITypeReference)TypeReference.Of(definition)).Namespace; } }
        public bool Interface { get { return definition.IsInterface; } }
        public ITypeReference BaseType { get { return definition.BaseType == null ? null : TypeReference.Of(definition.BaseType) as ITypeReference; } }
        public IList<IMethodDeclaration> Methods { get; }
        public override string ToString() { return CSharpNames.Of(definition); }

        public override bool Equals(object obj)
        {
            var other = obj as TypeDeclaration;
            return other != null && other.definition.MetadataToken == definition.MetadataToken && other.location == location;
        }

        public override int GetHashCode() { return location.GetHashCode() ^ (int)definition.MetadataToken.ToUInt32(); }
    }

    public sealed class ParameterDeclaration : IParameterDeclaration, IParameterReference
    {
        public ParameterDeclaration(string name, IType parameterType) { Name = name; ParameterType = parameterType; }
        public string Name { get; set; }
        public IType ParameterType { get; set; }
        public IParameterDeclaration Resolve() { return this; }
        public override string ToString() { return ParameterType + " " + Name; }
    }

    public sealed class ParameterDeclarationCollection : List<IParameterDeclaration>, IParameterDeclarationCollection { }

    public sealed class MethodReturnType : IMethodReturnType
    {
        public MethodReturnType(IType type) { Type = type; }
        public IType Type { get; set; }
    }

    /// <summary>A method as an instruction or expression refers to it; prints as Type.Method(ArgType, ArgType).</summary>
    public class MethodReference : IMethodReference
    {
        private readonly string display;

        public MethodReference(string name, IType declaringType, IType returnType, IParameterDeclarationCollection parameters, string display)
        {
            Name = name;
            DeclaringType = declaringType;
            ReturnType = new MethodReturnType(returnType);
            Parameters = parameters;
            this.display = display;
        }

        internal static MethodReference Of(Mono.Cecil.MethodReference reference)
        {
            var parameters = new ParameterDeclarationCollection();
            foreach (var p in reference.Parameters)
                parameters.Add(new ParameterDeclaration(p.Name, TypeReference.Of(p.ParameterType)));
            return new MethodReference(reference.Name, TypeReference.Of(reference.DeclaringType), TypeReference.Of(reference.ReturnType), parameters, CSharpNames.Of(reference));
        }

        public string Name { get; }
        public IType DeclaringType { get; }
        public IMethodReturnType ReturnType { get; }
        public IParameterDeclarationCollection Parameters { get; }
        public override string ToString() { return display; }
    }

    public sealed class MethodDeclaration : IMethodDeclaration
    {
        private readonly MethodDefinition definition;
        private readonly string location;
        private readonly MethodReference reference;

        internal MethodDeclaration(MethodDefinition definition, string location, ITypeDeclaration declaringType)
        {
            this.definition = definition;
            this.location = location;
            DeclaringType = declaringType;
            reference = MethodReference.Of(definition);
            if (definition.HasBody)
                Body = new MethodBody(definition.Body);
        }

        /// <summary>The same method with another body, as a translator gives it.</summary>
        internal MethodDeclaration WithBody(object body)
        {
            return new MethodDeclaration(definition, location, DeclaringType) { Body = body };
        }

        internal MethodDefinition Definition { get { return definition; } }
        internal string FileLocation { get { return location; } }
        public string Name { get { return definition.Name; } }
        public ITypeDeclaration DeclaringType { get; }
        IType IMemberReference.DeclaringType { get { return DeclaringType; } }
        public IMethodReturnType ReturnType { get { return reference.ReturnType; } }
        public IParameterDeclarationCollection Parameters { get { return reference.Parameters; } }
        public object Body { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as MethodDeclaration;
            return other != null && other.definition.MetadataToken == definition.MetadataToken && other.location == location;
        }

        public override int GetHashCode() { return location.GetHashCode() ^ (int)definition.MetadataToken.ToUInt32(); }
        public override string ToString() { return Name; }
    }

    public sealed class FieldReference : IFieldReference
    {
        private readonly string display;

        public FieldReference(string name, IType declaringType, IType fieldType, string display)
        {
            Name = name;
            DeclaringType = declaringType;
            FieldType = fieldType;
            this.display = display;
        }

        internal static FieldReference Of(Mono.Cecil.FieldReference reference)
        {
            return new FieldReference(reference.Name, TypeReference.Of(reference.DeclaringType), TypeReference.Of(reference.FieldType),
                CSharpNames.Of(reference.DeclaringType) + "." + reference.Name);
        }

        public string Name { get; }
        public IType DeclaringType { get; }
        public IType FieldType { get; }
        public override string ToString() { return display; }
    }

    /// <summary>A property by name and type.</summary>
    public sealed class PropertyDeclaration : IPropertyDeclaration
    {
        public PropertyDeclaration(string name, IType declaringType, IType propertyType)
        {
            Name = name;
            DeclaringType = declaringType;
            PropertyType = propertyType;
        }

        public string Name { get; }
        public IType DeclaringType { get; }
        public IType PropertyType { get; }
        public IPropertyDeclaration Resolve() { return this; }
        public override string ToString() { return Name; }
    }

    public sealed class MethodBody : IMethodBody
    {
        internal MethodBody(Mono.Cecil.Cil.MethodBody body)
        {
            Instructions = body.Instructions.Select(i => (IInstruction)new Instruction(i, body)).ToList();
        }

        public IList<IInstruction> Instructions { get; }
        public override string ToString() { return string.Join("\n", Instructions); }
    }

    /// <summary>
    /// An IL instruction: Code is the opcode's value; Value is the operand, with branch targets as
    /// offsets and methods, fields and types as references that print their C# names.
    /// </summary>
    public sealed class Instruction : IInstruction
    {
        private readonly string name;

        internal Instruction(Mono.Cecil.Cil.Instruction instruction, Mono.Cecil.Cil.MethodBody body)
        {
            Offset = instruction.Offset;
            Code = (ushort)instruction.OpCode.Value;
            name = instruction.OpCode.Name;
            object operand = instruction.Operand;
            if (operand is Mono.Cecil.Cil.Instruction)
                Value = ((Mono.Cecil.Cil.Instruction)operand).Offset;
            else if (operand is Mono.Cecil.Cil.Instruction[])
                Value = ((Mono.Cecil.Cil.Instruction[])operand).Select(i => i.Offset).ToArray();
            else if (operand is Mono.Cecil.MethodReference)
                Value = MethodReference.Of((Mono.Cecil.MethodReference)operand);
            else if (operand is Mono.Cecil.FieldReference)
                Value = FieldReference.Of((Mono.Cecil.FieldReference)operand);
            else if (operand is Mono.Cecil.TypeReference)
                Value = TypeReference.Of((Mono.Cecil.TypeReference)operand);
            else if (operand is VariableDefinition)
                Value = ((VariableDefinition)operand).Index;
            else if (operand is ParameterDefinition)
                Value = ((ParameterDefinition)operand).Name;
            else
                Value = operand;
        }

        public int Offset { get; }
        public int Code { get; }
        public object Value { get; }

        public override string ToString()
        {
            var targets = Value as int[];
            return name + (Value == null ? "" : " " + (targets != null ? string.Join(",", targets) : Value));
        }
    }
}
