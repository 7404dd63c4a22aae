/*
 * Registers a user priority with the fitness exploration manager when the exploration engine
 * initializes the attribute: every declared instance or static method of the given type whose
 * short name equals the method name gets the same priority. The stored priority is the negation of
 * the constructor argument.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Fitness.Interfaces;
using Microsoft.Pex.Framework;
using Microsoft.Pex.Framework.Packages;
using ArgumentException = System.ArgumentException;

namespace Microsoft.Pex.Fitness
{
    /// <summary>
    /// Represents an attribute in the type system (applied with reflection),
    /// supported by the Fitness exploration strategy.
    /// </summary>
    [__DoNotInstrument]
    public sealed class PexFitnessPriorityAttribute : PexExplorationPackageAttributeBase
    {
        private readonly Type type;
        private readonly string methodName;
        /// <summary>
        /// Holds the negated constructor argument, so a negatedPriority of 3 is stored as -3.
        /// </summary>
        private readonly int priorityOfTarget;

        public PexFitnessPriorityAttribute(Type type, string methodName, int negatedPriority)
        {
            // Both checks throw without naming the parameter.
            if (type == null)
            {
                throw new ArgumentNullException();
            }
            if (methodName == null)
            {
                throw new ArgumentNullException();
            }
            this.type = type;
            this.methodName = methodName;
            priorityOfTarget = -negatedPriority;
        }

        protected override void Initialize(IPexExplorationEngine host)
        {
            base.Initialize(host);
            var fitness = ((IEngine) host).GetService<IPexFitnessExplorationManager>();
            var typeDefinition = MetadataFromReflection.GetTypeDefinition(type);
            // The name is matched exactly, so every overload gets the same priority; if no method
            // matches, nothing is set and no error is raised.
            foreach (var methodDefinition in typeDefinition.DeclaredInstanceMethods)
            {
                if(methodDefinition.ShortName == methodName)
                    fitness.SetUserPriority(methodDefinition, this.priorityOfTarget);
            }
            // Static methods are matched the same way as instance methods.
            foreach (var methodDefinition in typeDefinition.DeclaredStaticMethods)
            {
                if (methodDefinition.ShortName == methodName)
                    fitness.SetUserPriority(methodDefinition, this.priorityOfTarget);
            }
        }
    }
}
