namespace sample.Moles
{
  using System.CodeDom.Compiler;
  using System.Diagnostics;
  using Microsoft.Moles.Framework;
  using Microsoft.Moles.Framework.Moles;
  
  [GeneratedCode("Moles", "0.90.50303.0")]
  [DebuggerDisplay("Mole : Class1")]
  [DebuggerNonUserCode()]
  [MoleClass(typeof(global::sample.Class1))]
  public class MClass1 : MoleBase<global::sample.Class1>
  {
    public MClass1()
    {
    }
    
    public MClass1(global::sample.Class1 instance) : 
        base(instance)
    {
    }
    
    public static void BehaveAsNotImplemented()
    {
      Behavior = MoleBehaviors.NotImplemented;
    }
    
    public static IMoleBehavior Behavior
    {
      set
      {
        MoleBehaviors.AttachToType(typeof(global::sample.Class1), value);
      }
    }
    
    public static global::Microsoft.Moles.Framework.MolesDelegates.Action<global::sample.Class1> Constructor
    {
      [MoleMethod(".ctor", (MoleBindingFlags.Public | MoleBindingFlags.Instance))]
      set
      {
        global::Microsoft.Moles.Framework.Moles.MoleRuntime.SetMolePublicInstance(value, typeof(global::sample.Class1), ((object)(null)), ".ctor", new global::System.Type[0]);
      }
    }
    
    public global::Microsoft.Moles.Framework.MolesDelegates.Func<int, int, int, int> midInt32Int32Int32
    {
      [MoleMethod("mid", (MoleBindingFlags.Public | MoleBindingFlags.Instance))]
      set
      {
        global::Microsoft.Moles.Framework.MolesDelegates.Func<global::sample.Class1, int, int, int, int> value0 = value.UnCurry<global::sample.Class1, int, int, int, int>();
        global::Microsoft.Moles.Framework.Moles.MoleRuntime.SetMolePublicInstance(value0, typeof(global::sample.Class1), this.Instance, "mid", new global::System.Type[] {
                typeof(int),
                typeof(int),
                typeof(int)});
      }
    }
    
    public static class AllInstances
    {
      public static global::Microsoft.Moles.Framework.MolesDelegates.Func<global::sample.Class1, int, int, int, int> midInt32Int32Int32
      {
        [MoleMethod("mid", (MoleBindingFlags.Public | MoleBindingFlags.Instance))]
        set
        {
          global::Microsoft.Moles.Framework.MolesDelegates.Func<global::sample.Class1, int, int, int, int> value0 = value;
          global::Microsoft.Moles.Framework.Moles.MoleRuntime.SetMolePublicInstance(value0, typeof(global::sample.Class1), null, "mid", new global::System.Type[] {
                    typeof(int),
                    typeof(int),
                    typeof(int)});
        }
      }
    }
  }
}
