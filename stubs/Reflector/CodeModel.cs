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
        ITypeDeclaration Resolve();
    }

    public interface IArrayType : IType
    {
        IType ElementType { get; }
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

    public interface IParameterDeclarationCollection : IList<IParameterDeclaration>, IEnumerable { }

    public interface IMethodReference : IMemberReference
    {
        IMethodReturnType ReturnType { get; }
        IParameterDeclarationCollection Parameters { get; }
        IMethodDeclaration Resolve();
    }

    public interface IMethodDeclaration : IMethodReference
    {
        object Body { get; set; }
        bool Static { get; }
        bool Abstract { get; }
        bool Virtual { get; }
    }

    public interface IFieldReference : IMemberReference
    {
        IType FieldType { get; }
        IFieldDeclaration Resolve();
    }

    public interface IFieldDeclaration : IFieldReference
    {
        bool Static { get; }
    }

    public interface IPropertyReference : IMemberReference
    {
        IType PropertyType { get; }
        IPropertyDeclaration Resolve();
    }

    public interface IPropertyDeclaration : IPropertyReference
    {
        IMethodReference GetMethod { get; }
        IMethodReference SetMethod { get; }
    }

    public interface ITypeDeclaration : ITypeReference
    {
        bool Interface { get; }
        bool Abstract { get; }
        bool Sealed { get; }
        ITypeReference BaseType { get; }
        IList<ITypeReference> Interfaces { get; }
        IList<IMethodDeclaration> Methods { get; }
        IList<IFieldDeclaration> Fields { get; }
        IList<IPropertyDeclaration> Properties { get; }
        IList<ITypeDeclaration> NestedTypes { get; }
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
        string Name { get; }
        IList<ITypeDeclaration> Types { get; }
        IList<IAssemblyReference> AssemblyReferences { get; }
    }

    public interface IAssemblyManager
    {
        IAssembly LoadFile(string fileName);
        void Unload(IAssembly value);
        IList<IAssembly> Assemblies { get; }
    }

    sealed class AssemblyManager : IAssemblyManager
    {
        public IList<IAssembly> Assemblies { get; } = new List<IAssembly>();

        public IAssembly LoadFile(string fileName)
        {
            string location = Path.GetFullPath(fileName);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(location));
            var assembly = new Memory.AssemblyDeclaration(AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(location)),
                new ReaderParameters(ReadingMode.Immediate) { AssemblyResolver = resolver }), location, this);
            Assemblies.Add(assembly);
            return assembly;
        }

        public void Unload(IAssembly value) { Assemblies.Remove(value); }
    }
}

namespace Reflector.CodeModel.Memory
{
    /// <summary>Prints Cecil's types as C# names.</summary>
    static class CSharpNames
    {
        static readonly Dictionary<string, string> keywords = new Dictionary<string, string>
        {
            { "System.Int32", "int" }, { "System.UInt32", "uint" }, { "System.Int16", "short" }, { "System.UInt16", "ushort" },
            { "System.Int64", "long" }, { "System.UInt64", "ulong" }, { "System.Byte", "byte" }, { "System.SByte", "sbyte" },
            { "System.Boolean", "bool" }, { "System.Char", "char" }, { "System.String", "string" }, { "System.Object", "object" },
            { "System.Single", "float" }, { "System.Double", "double" }, { "System.Decimal", "decimal" }, { "System.Void", "void" },
        };

        public static string Of(Mono.Cecil.TypeReference type)
        {
            string keyword;
            if (keywords.TryGetValue(type.FullName, out keyword))
                return keyword;
            var array = type as ArrayType;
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

    public class TypeReference : ITypeReference
    {
        internal readonly Mono.Cecil.TypeReference Reference;

        internal TypeReference(Mono.Cecil.TypeReference reference) { Reference = reference; }

        internal static IType Of(Mono.Cecil.TypeReference reference)
        {
            if (reference == null)
                return null;
            if (reference is ArrayType)
                return new ArrayTypeReference((ArrayType)reference);
            return new TypeReference(reference);
        }

        public virtual string Name { get { return CSharpNames.Of(Reference); } }
        public virtual string Namespace { get { return Reference.Namespace; } }

        public ITypeDeclaration Resolve()
        {
            TypeDefinition definition = Reference.Resolve();
            return definition == null ? null : new TypeDeclaration(definition, Path.GetFullPath(definition.Module.FileName ?? definition.Module.Name));
        }

        public override string ToString() { return CSharpNames.Of(Reference); }
        public override bool Equals(object obj) { var other = obj as TypeReference; return other != null && other.Reference.FullName == Reference.FullName; }
        public override int GetHashCode() { return Reference.FullName.GetHashCode(); }
    }

    public sealed class ArrayTypeReference : TypeReference, IArrayType
    {
        internal ArrayTypeReference(ArrayType reference) : base(reference) { }
        public IType ElementType { get { return Of(((ArrayType)Reference).ElementType); } }
    }

    public sealed class TypeDeclaration : TypeReference, ITypeDeclaration
    {
        private readonly TypeDefinition definition;
        private readonly string location;

        internal TypeDeclaration(TypeDefinition definition, string location) : base(definition)
        {
            this.definition = definition;
            this.location = location;
            Methods = definition.Methods.Select(m => (IMethodDeclaration)new MethodDeclaration(m, location, this)).ToList();
            Fields = definition.Fields.Select(f => (IFieldDeclaration)new FieldDeclaration(f, this)).ToList();
            Properties = definition.Properties.Select(p => (IPropertyDeclaration)new PropertyDeclaration(p, this, location)).ToList();
            NestedTypes = definition.NestedTypes.Select(t => (ITypeDeclaration)new TypeDeclaration(t, location)).ToList();
            Interfaces = definition.Interfaces.Select(i => (ITypeReference)new TypeReference(i.InterfaceType)).ToList();
        }

        public override string Name { get { return definition.Name; } }
        public bool Interface { get { return definition.IsInterface; } }
        public bool Abstract { get { return definition.IsAbstract; } }
        public bool Sealed { get { return definition.IsSealed; } }
        public ITypeReference BaseType { get { return definition.BaseType == null ? null : new TypeReference(definition.BaseType); } }
        public IList<ITypeReference> Interfaces { get; }
        public IList<IMethodDeclaration> Methods { get; }
        public IList<IFieldDeclaration> Fields { get; }
        public IList<IPropertyDeclaration> Properties { get; }
        public IList<ITypeDeclaration> NestedTypes { get; }

        public override bool Equals(object obj)
        {
            var other = obj as TypeDeclaration;
            return other != null && other.definition.MetadataToken == definition.MetadataToken && other.location == location;
        }

        public override int GetHashCode() { return location.GetHashCode() ^ (int)definition.MetadataToken.ToUInt32(); }
    }

    public sealed class ParameterDeclaration : IParameterDeclaration
    {
        public ParameterDeclaration(string name, IType parameterType) { Name = name; ParameterType = parameterType; }
        public string Name { get; set; }
        public IType ParameterType { get; set; }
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
        internal readonly Mono.Cecil.MethodReference Reference;

        internal MethodReference(Mono.Cecil.MethodReference reference)
        {
            Reference = reference;
            Parameters = new ParameterDeclarationCollection();
            foreach (var p in reference.Parameters)
                Parameters.Add(new ParameterDeclaration(p.Name, TypeReference.Of(p.ParameterType)));
        }

        public virtual string Name { get { return Reference.Name; } }
        public IType DeclaringType { get { return TypeReference.Of(Reference.DeclaringType); } }
        public IMethodReturnType ReturnType { get { return new MethodReturnType(TypeReference.Of(Reference.ReturnType)); } }
        public IParameterDeclarationCollection Parameters { get; }

        public IMethodDeclaration Resolve()
        {
            MethodDefinition definition = Reference.Resolve();
            if (definition == null)
                return null;
            string location = Path.GetFullPath(definition.Module.FileName ?? definition.Module.Name);
            return new MethodDeclaration(definition, location, new TypeDeclaration(definition.DeclaringType, location));
        }

        public override string ToString() { return CSharpNames.Of(Reference); }
    }

    public sealed class MethodDeclaration : MethodReference, IMethodDeclaration
    {
        private readonly MethodDefinition definition;
        private readonly string location;
        private readonly ITypeDeclaration declaringType;

        internal MethodDeclaration(MethodDefinition definition, string location, ITypeDeclaration declaringType) : base(definition)
        {
            this.definition = definition;
            this.location = location;
            this.declaringType = declaringType;
            if (definition.HasBody)
                Body = new MethodBody(definition.Body);
        }

        internal MethodDefinition Definition { get { return definition; } }
        internal string FileLocation { get { return location; } }
        public new ITypeDeclaration DeclaringType { get { return declaringType; } }
        public object Body { get; set; }
        public bool Static { get { return definition.IsStatic; } }
        public bool Abstract { get { return definition.IsAbstract; } }
        public bool Virtual { get { return definition.IsVirtual; } }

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
        internal readonly Mono.Cecil.FieldReference Reference;
        internal FieldReference(Mono.Cecil.FieldReference reference) { Reference = reference; }
        public string Name { get { return Reference.Name; } }
        public IType DeclaringType { get { return TypeReference.Of(Reference.DeclaringType); } }
        public IType FieldType { get { return TypeReference.Of(Reference.FieldType); } }
        public IFieldDeclaration Resolve()
        {
            FieldDefinition definition = Reference.Resolve();
            return definition == null ? null : new FieldDeclaration(definition, TypeReference.Of(definition.DeclaringType));
        }
        public override string ToString() { return CSharpNames.Of(Reference.DeclaringType) + "." + Reference.Name; }
    }

    sealed class FieldDeclaration : IFieldDeclaration
    {
        private readonly FieldDefinition definition;
        public FieldDeclaration(FieldDefinition definition, IType declaringType) { this.definition = definition; DeclaringType = declaringType; }
        public string Name { get { return definition.Name; } }
        public IType DeclaringType { get; }
        public IType FieldType { get { return TypeReference.Of(definition.FieldType); } }
        public bool Static { get { return definition.IsStatic; } }
        public IFieldDeclaration Resolve() { return this; }
        public override string ToString() { return Name; }
    }

    sealed class PropertyDeclaration : IPropertyDeclaration
    {
        private readonly PropertyDefinition definition;
        private readonly string location;
        public PropertyDeclaration(PropertyDefinition definition, ITypeDeclaration declaringType, string location)
        {
            this.definition = definition;
            this.location = location;
            DeclaringType = declaringType;
        }
        public string Name { get { return definition.Name; } }
        public IType DeclaringType { get; }
        public IType PropertyType { get { return TypeReference.Of(definition.PropertyType); } }
        public IMethodReference GetMethod { get { return definition.GetMethod == null ? null : new MethodReference(definition.GetMethod); } }
        public IMethodReference SetMethod { get { return definition.SetMethod == null ? null : new MethodReference(definition.SetMethod); } }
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
                Value = new MethodReference((Mono.Cecil.MethodReference)operand);
            else if (operand is Mono.Cecil.FieldReference)
                Value = new FieldReference((Mono.Cecil.FieldReference)operand);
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
