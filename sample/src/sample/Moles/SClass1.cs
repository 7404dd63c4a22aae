namespace sample.Moles {
    using System;
    
    
    /// <summary>Mole type for sample.Class1</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Moles", "0.90.50303.0")]
    [System.Diagnostics.DebuggerDisplayAttribute("Stub = Class1")]
    [Microsoft.Moles.Framework.Stubs.StubClassAttribute(typeof(global::sample.Class1))]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.SerializableAttribute()]
    public class SClass1 : global::sample.Class1, Microsoft.Moles.Framework.Stubs.IPartialStub, Microsoft.Moles.Framework.Behaviors.IBehaved {
        
        private bool __callBase;
        
        private Microsoft.Moles.Framework.Behaviors.IBehavior __instanceBehavior;

        /// <summary>Initializes a stub of type Class1</summary>
        public SClass1() {
            this.InitializeStub();
        }

        /// <summary>Initialize the stub</summary>
        private void InitializeStub() {
        }

        /// <summary>Gets or sets a value indicating if the actual method should be called.</summary>
        public bool CallBase {
            get {
                return this.__callBase;
            }
            set {
                this.__callBase = value;
            }
        }

        /// <summary>Gets or sets the instance behavior.</summary>
        public Microsoft.Moles.Framework.Behaviors.IBehavior InstanceBehavior {
            get {
                return Microsoft.Moles.Framework.BehavedBehaviors.GetValueOrCurrent(this.__instanceBehavior);
            }
            set {
                this.__instanceBehavior = value;
            }
        }
    }
}
