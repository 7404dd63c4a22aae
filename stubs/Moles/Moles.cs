// Stand-in for the mole and stub framework that the generated mole and stub types use.
// Detouring a call needs the generator's own host process: this only records what is set.
using System;
using System.Collections.Generic;

namespace Microsoft.Moles.Framework.Moles
{
    /// <summary>
    /// Declares the attributes, interfaces, delegates and helpers that generated mole and stub
    /// types compile against. MoleRuntime.Detours and MoleBehaviors.Attached keep what is set, with
    /// a later behavior for the same type replacing the earlier one. BehavedBehaviors.Current and
    /// StubFallbackBehavior.Current have no setter and stay null, so each GetValueOrCurrent returns
    /// its argument or null.
    /// </summary>
    public interface IMoleBehavior { }

    [Flags]
    public enum MoleBindingFlags { Default = 0, Instance = 4, Static = 8, Public = 16, NonPublic = 32 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MoleClassAttribute : Attribute
    {
        public MoleClassAttribute(Type moledType) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MoleMethodAttribute : Attribute
    {
        public MoleMethodAttribute(string name, MoleBindingFlags flags) { }
    }

    public abstract class MoleBase<T> where T : class
    {
        protected MoleBase() { }
        protected MoleBase(T instance) { Instance = instance; }
        public T Instance { get; private set; }
    }

    /// <summary>One detour that a mole type set: the replacement and the method it stands for.</summary>
    public sealed class MoleDetour
    {
        public Delegate Replacement;
        public Type Type;
        public object Instance;
        public string Name;
        public Type[] ParameterTypes;
    }

    public static class MoleRuntime
    {
        /// <summary>The detours set so far, in order.</summary>
        public static readonly List<MoleDetour> Detours = new List<MoleDetour>();

        public static void SetMolePublicInstance(Delegate replacement, Type type, object instance, string name, Type[] parameterTypes)
        {
            Detours.Add(new MoleDetour { Replacement = replacement, Type = type, Instance = instance, Name = name, ParameterTypes = parameterTypes });
        }
    }

    public static class MoleDelegateExtensions
    {
        /// <summary>Turns an instance method's delegate into one that takes the receiver first.</summary>
        public static MolesDelegates.Func<T, T1, T2, T3, R> UnCurry<T, T1, T2, T3, R>(this MolesDelegates.Func<T1, T2, T3, R> value)
        {
            return value == null ? null : new MolesDelegates.Func<T, T1, T2, T3, R>((self, a, b, c) => value(a, b, c));
        }
    }
}

namespace Microsoft.Moles.Framework.Behaviors
{
    public interface IBehavior { }

    public interface IBehaved
    {
        IBehavior InstanceBehavior { get; set; }
    }
}

namespace Microsoft.Moles.Framework.Stubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StubClassAttribute : Attribute
    {
        public StubClassAttribute(Type stubbedType) { }
    }

    public interface IPartialStub
    {
        bool CallBase { get; set; }
    }
}

namespace Microsoft.Moles.Framework
{
    using Microsoft.Moles.Framework.Behaviors;
    using Microsoft.Moles.Framework.Moles;

    public static class MolesDelegates
    {
        public delegate void Action<T>(T arg);
        public delegate R Func<T1, T2, T3, R>(T1 a, T2 b, T3 c);
        public delegate R Func<T1, T2, T3, T4, R>(T1 a, T2 b, T3 c, T4 d);
    }

    public static class MoleBehaviors
    {
        sealed class NotImplementedBehavior : IMoleBehavior { }

        /// <summary>Calls left unreplaced fail.</summary>
        public static readonly IMoleBehavior NotImplemented = new NotImplementedBehavior();

        /// <summary>The behavior attached to each type, the latest one kept.</summary>
        public static readonly Dictionary<Type, IMoleBehavior> Attached = new Dictionary<Type, IMoleBehavior>();

        public static void AttachToType(Type type, IMoleBehavior behavior)
        {
            Attached[type] = behavior;
        }
    }

    public static class BehavedBehaviors
    {
        public static IBehavior Current { get; }

        public static IBehavior GetValueOrCurrent(IBehavior value)
        {
            return value ?? Current;
        }
    }
}

namespace Microsoft.Stubs.Framework
{
    public interface IStub { }

    public interface IPartialStub : IStub
    {
        bool CallBase { get; set; }
    }

    public interface IStubBehavior { }

    public static class StubFallbackBehavior
    {
        public static IStubBehavior Current { get; }

        public static IStubBehavior GetValueOrCurrent(IStubBehavior value)
        {
            return value ?? Current;
        }
    }
}
