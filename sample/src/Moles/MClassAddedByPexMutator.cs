/*
 * Builds a mole for ClassAddedByPexMutator, either around an existing instance or without one, and
 * gives type-wide static hooks that attach a behavior through MoleBehaviors.
 */
namespace Moles
{
    using global::System;
    using global::Microsoft.Moles.Framework.Moles;
    /// <summary>
    /// Mole type of ClassAddedByPexMutator
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Diagnostics.DebuggerDisplay("Mole : ClassAddedByPexMutator")]
    [MoleClass(typeof(global::ClassAddedByPexMutator))]
    [global::System.CodeDom.Compiler.GeneratedCode("Moles", "0.90.50303.0")]
    public class MClassAddedByPexMutator : MoleBase<global::ClassAddedByPexMutator>
    {
        public MClassAddedByPexMutator()
            : base()
        { }
        /// <summary>
        /// Hands the given object to MoleBase so this mole works on that existing instance.
        /// </summary>
        public MClassAddedByPexMutator(global::ClassAddedByPexMutator instance)
            : base(instance)
        { }
        public static void BehaveAsNotImplemented()
        {
            // Attaches the library's NotImplemented behavior to the whole type, not to one mole
            // instance.
            global::Microsoft.Moles.Framework.MoleBehaviors.AttachToType(typeof(global::ClassAddedByPexMutator), global::Microsoft.Moles.Framework.MoleBehaviors.NotImplemented);
        }
        /// <summary>
        /// The property is write-only: setting it attaches the given behavior to the type in the
        /// same way that BehaveAsNotImplemented attaches its fixed one.
        /// </summary>
        public static global::Microsoft.Moles.Framework.Moles.IMoleBehavior Behavior { set { global::Microsoft.Moles.Framework.MoleBehaviors.AttachToType(typeof(global::ClassAddedByPexMutator), value); } }
    }
}
