// Working replacement for the compiler infrastructure's C# source emitter (CSharpSourceEmitter)
// and its contract provider (Microsoft.Cci.Contracts): prints method headers as C# text.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Cci;

namespace Microsoft.Cci.Contracts
{
    /// <summary>Where the contracts of methods would be kept; this model keeps none.</summary>
    public class ContractProvider { }
}

namespace CSharpSourceEmitter
{
    public enum CSharpToken { Indent, Space, LeftParenthesis, RightParenthesis, LeftAngleBracket, RightAngleBracket }

    public interface ISourceEmitterOutput
    {
        void Write(string text);
        int Indentation { get; }
    }

    /// <summary>Where emitted text would be collected; 008 only declares a field of this type.</summary>
    public class SourceEmitterOutputString { }

    public class SourceEmitter
    {
        protected readonly ISourceEmitterOutput sourceEmitterOutput;

        public SourceEmitter(ISourceEmitterOutput sourceEmitterOutput) { this.sourceEmitterOutput = sourceEmitterOutput; }

        /// <summary>Overridden by the emitters that print a method.</summary>
        public virtual void Visit(IMethodDefinition methodDefinition) { }

        public virtual void PrintToken(CSharpToken token)
        {
            switch (token)
            {
                case CSharpToken.Indent: sourceEmitterOutput.Write(new string(' ', 4 * sourceEmitterOutput.Indentation)); break;
                case CSharpToken.Space: sourceEmitterOutput.Write(" "); break;
                case CSharpToken.LeftParenthesis: sourceEmitterOutput.Write("("); break;
                case CSharpToken.RightParenthesis: sourceEmitterOutput.Write(")"); break;
                case CSharpToken.LeftAngleBracket: sourceEmitterOutput.Write("<"); break;
                case CSharpToken.RightAngleBracket: sourceEmitterOutput.Write(">"); break;
            }
        }

        public virtual void PrintMethodDefinitionVisibility(IMethodDefinition methodDefinition)
        {
            switch (methodDefinition.Visibility)
            {
                case TypeMemberVisibility.Public: sourceEmitterOutput.Write("public "); break;
                case TypeMemberVisibility.Private: sourceEmitterOutput.Write("private "); break;
                case TypeMemberVisibility.Family: sourceEmitterOutput.Write("protected "); break;
                case TypeMemberVisibility.Assembly: sourceEmitterOutput.Write("internal "); break;
                case TypeMemberVisibility.FamilyOrAssembly: sourceEmitterOutput.Write("protected internal "); break;
            }
        }

        public virtual void PrintMethodDefinitionModifiers(IMethodDefinition methodDefinition)
        {
            // Only static, abstract and virtual are printed; modifiers such as override, sealed or
            // extern never appear.
            if (methodDefinition.IsStatic) sourceEmitterOutput.Write("static ");
            if (methodDefinition.IsAbstract) sourceEmitterOutput.Write("abstract ");
            else if (methodDefinition.IsVirtual) sourceEmitterOutput.Write("virtual ");
        }

        public virtual void PrintMethodDefinitionReturnType(IMethodDefinition methodDefinition)
        {
            sourceEmitterOutput.Write(methodDefinition.Type == null ? "void" : methodDefinition.Type.ToString());
        }

        public virtual void PrintMethodDefinitionName(IMethodDefinition methodDefinition)
        {
            sourceEmitterOutput.Write(methodDefinition.Name.Value);
        }

        public virtual void Visit(IEnumerable<IGenericMethodParameter> genericParameters)
        {
            PrintToken(CSharpToken.LeftAngleBracket);
            sourceEmitterOutput.Write(string.Join(", ", genericParameters.Select(g => g.Name.Value)));
            PrintToken(CSharpToken.RightAngleBracket);
        }

        public virtual void Visit(IEnumerable<IParameterDefinition> parameters)
        {
            PrintToken(CSharpToken.LeftParenthesis);
            // Each parameter prints as its type's ToString and its name, without ref, out or
            // params markers or default values.
            sourceEmitterOutput.Write(string.Join(", ", parameters.Select(p => p.Type + " " + p.Name.Value)));
            PrintToken(CSharpToken.RightParenthesis);
        }
    }
}
