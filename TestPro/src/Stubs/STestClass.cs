using System;
namespace TestPro.Stubs
{
    /// <summary>
    /// A stub for TestPro.TestClass
    /// </summary>
    [global::System.Serializable]
    [global::System.Diagnostics.DebuggerStepThrough]
    [global::System.Diagnostics.DebuggerDisplay("Stub = TestClass")]
    [global::System.CodeDom.Compiler.GeneratedCode("Stubs", "0.15.40714.1")]
    internal class STestClass : global::TestPro.TestClass, global::Microsoft.Stubs.Framework.IPartialStub, global::Microsoft.Stubs.Framework.IStub
    {
        [global::System.Diagnostics.DebuggerHidden]
        public STestClass()
        {
          // Called from the constructor so per-instance setup runs before the stub is used.
          this.Initialize();
        }
        [global::System.Diagnostics.DebuggerHidden]
        private void Initialize()
        {
        }
        /// <summary>
        /// Starts false until CallBase sets it.
        /// </summary>
        private bool callBase;
        /// <summary>
        /// Gets or sets a value indicating whether the original method should be called
        /// </summary>
        public bool CallBase
        {
          [global::System.Diagnostics.DebuggerHidden]
          get
          {
            return this.callBase;
          }
          [global::System.Diagnostics.DebuggerHidden]
          set
          {
            this.callBase = value;
          }
        }
        /// <summary>
        /// Null until FallbackBehavior is assigned; the getter substitutes the current behavior
        /// then.
        /// </summary>
        private global::Microsoft.Stubs.Framework.IStubBehavior defaultStub;
        /// <summary>
        /// Gets or sets the stub behavior that should be used when a stubbed method is called
        /// </summary>
        /// <value>The fallback behavior.</value>
        /// <returns>
        /// <para>
        /// This uses the default stub if set. When not set this defaults to 
        /// <see cref="P:Microsoft.Stubs.Framework.StubFallbackBehavior.Current"/>.
        /// </para>
        /// <para>
        /// It can be changed to a different behavior for a part of a test where a different behavior is required.
        /// Alternatively this can be assigned to <see cref="P:Microsoft.Stubs.Framework.StubFallbackBehavior.Default"/>
        /// to set a different default behavior for the stub.
        /// </para>
        /// </returns>
        public global::Microsoft.Stubs.Framework.IStubBehavior FallbackBehavior
        {
          [global::System.Diagnostics.DebuggerHidden]
          get
          {
            // Resolved on every read, so while no behavior is assigned, a change to
            // StubFallbackBehavior.Current takes effect here too.
            return global::Microsoft.Stubs.Framework.StubFallbackBehavior.GetValueOrCurrent(this.defaultStub);
          }
          [global::System.Diagnostics.DebuggerHidden]
          set
          {
            // Assigning null makes the getter fall back to StubFallbackBehavior.Current again.
            this.defaultStub = value;
          }
        }
    }
}
