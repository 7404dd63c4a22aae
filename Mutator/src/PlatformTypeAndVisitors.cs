/*
 * Extends the CCI metadata model for a mutation tool. MyPlatformType builds references to
 * Exception, Console, StreamWriter and generic HashSet in the core assembly, creating each on its
 * first get and caching it in a field. SourceRelatedVisitor reuses the C# source emitter but
 * overrides method printing to write only a signature. OriginalVisitor is a method-body mutator
 * that exposes an expression list and a counter, and Pair links an original expression to its
 * mutated form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CSharpSourceEmitter;
using Microsoft.Cci;
using Microsoft.Cci.Contracts;
using Microsoft.Cci.MutableCodeModel;
using Microsoft.Cci.ILToCodeModel;

namespace Mutator
{
    class MyPlatformType : PlatformType
    {
        INamespaceTypeReference systemException;
        INamespaceTypeReference systemConsole;
        INamespaceTypeReference systemIOWriter;
        INamespaceTypeReference systemCollectionsGenericHashSet;
        public MyPlatformType(IMetadataHost host)
            :base(host)
        {

        }

        public INamespaceTypeReference SystemException
        {
            get
            {
                // The null check creates the reference once; every later get returns the same
                // cached instance.
                if (this.systemException == null)
                {
                    systemException = CreateReference(CoreAssemblyRef, "System", "Exception");
                }
                return this.systemException;
            }
        }

        public INamespaceTypeReference SystemConsole
        {
            get
            {
                if (this.systemConsole == null)
                {
                    systemConsole = CreateReference(CoreAssemblyRef, "System", "Console");
                }
                return this.systemConsole;
            }
        }

        public INamespaceTypeReference SystemIOWriter
        {
            get
            {
                if (this.systemIOWriter == null)
                {
                    // The strings are namespace segments followed by the type name, so this
                    // reference names System.IO.StreamWriter.
                    systemIOWriter = CreateReference(CoreAssemblyRef, "System", "IO", "StreamWriter");
                }
                return this.systemIOWriter;
            }
        }

        public INamespaceTypeReference SystemCollectionsGenericHashSet
        {
            [DebuggerNonUserCode]
            get
            {
                if (this.systemCollectionsGenericHashSet == null)
                {
                    // The 1 is the generic parameter count, so this names the one-parameter
                    // HashSet type rather than a non-generic one.
                    systemCollectionsGenericHashSet = CreateReference(CoreAssemblyRef, 1, "System", "Collections", "Generic", "HashSet");
                }
                return this.systemCollectionsGenericHashSet;
            }
        }

    }

    public class SourceRelatedVisitor : SourceEmitter
    {
        ContractProvider contractProvider;
        IMetadataHost host;
        Microsoft.Cci.PdbReader pdbReader;
        bool noIL;

        public SourceRelatedVisitor(ISourceEmitterOutput sourceEmitterOutput, IMetadataHost host, ContractProvider contractProvider, Microsoft.Cci.PdbReader pdbReader, bool noIL)
            : base(sourceEmitterOutput)
        {
            this.host = host;
            this.contractProvider = contractProvider;
            this.pdbReader = pdbReader;
            this.noIL = noIL;
        }

        /// <summary>
        /// Prints the method header token by token in C# order: indent, visibility, modifiers,
        /// return type, a space and the name. Nothing in this override emits a body.
        /// </summary>
        public override void Visit(IMethodDefinition methodDefinition)
        {
            this.PrintToken(CSharpToken.Indent);
            this.PrintMethodDefinitionVisibility(methodDefinition);
            this.PrintMethodDefinitionModifiers(methodDefinition);
            this.PrintMethodDefinitionReturnType(methodDefinition);
            this.PrintToken(CSharpToken.Space);
            this.PrintMethodDefinitionName(methodDefinition);

            // Generic parameters go between the name and the parameter list, and only when the
            // method declares any.
            if (methodDefinition.IsGeneric)
            {
                this.Visit(methodDefinition.GenericParameters);
            }

            this.Visit(methodDefinition.Parameters);
        }
    }

    class OriginalVisitor : MethodBodyCodeMutator
    {
        public List<IExpression> list = new List<IExpression>();
        public int counter = 0;
        Random rand = new Random();
        public OriginalVisitor(IMetadataHost host)
            : base(host)
        {

        }

        /// <summary>
        /// Also passes the source location provider to the base mutator.
        /// </summary>
        public OriginalVisitor(IMetadataHost host, ISourceLocationProvider sourceLocationProvider)
            : base(host, sourceLocationProvider)
        { 

        }
    }

    /// <summary>
    /// Holds an expression together with the expression that replaces it, both set by the
    /// constructor.
    /// </summary>
    class Pair
    {
        public IExpression original;
        public IExpression mutated;
        public Pair(IExpression o, IExpression m)
        {
            original = o;
            mutated = m;
        }
    }

    
}
