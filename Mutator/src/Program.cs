using Microsoft.Cci;
using Microsoft.Cci.ILToCodeModel;
using Microsoft.Cci.MutableCodeModel;
using System;
using System.Collections.Generic;
using System.IO;

namespace Mutator {

  /// <summary>
  /// Each candidate replacement takes one counter value, called a slot here. Slots are given in
  /// traversal order, so the same tree walked the same way from the same counter value yields the
  /// same slot numbers. Nothing in this class resets counter or mutated.
  /// </summary>
  class ExpressionMutantRetriever : MethodBodyCodeMutator {
    public ExpressionMutantRetriever(IMetadataHost host)
      : base(host) {
    }

    public ExpressionMutantRetriever(IMetadataHost host, ISourceLocationProvider sourceLocationProvider)
      : base(host, sourceLocationProvider) {
    }

    /// <summary>
    /// Holds the slot numbers still wanted. A matched number is removed before its replacement is
    /// built. This set is never created here, so it must be assigned before a visit reaches any
    /// check while mutated is false.
    /// </summary>
    public HashSet<int> visitedHash;
    /// <summary>
    /// Running slot number. It advances on every candidate, even after a mutation has been applied,
    /// so later slots keep their numbers.
    /// </summary>
    public int counter = 0;
    /// <summary>
    /// Once true, every later check fails, so at most one replacement is made until the caller
    /// clears it.
    /// </summary>
    public bool mutated = false;
    /// <summary>
    /// Supplies the random constants used by the constant-replacement slots.
    /// </summary>
    Random rand = new Random();

    /// <summary>
    /// Uses four slots, in order: Addition, Subtraction, Modulus, Division. For example, with
    /// counter at 0 and visitedHash {3}, slots 1 and 2 miss and slot 3 builds a Modulus over the
    /// same operands. Visiting that Modulus then adds seven slots, leaving counter at 10.
    /// </summary>
    public override IExpression Visit(Multiplication multiplication) {
      counter++;
      // Both conditions are needed: a later multiplication whose slot is also in the set must not
      // overwrite the first replacement.
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        // Removing the number keeps it from matching again on a later walk that shares this set.
        this.visitedHash.Remove(this.counter);
        //Mutated Addition
        BinaryOperation newExp = new Addition();
        newExp.LeftOperand = multiplication.LeftOperand;
        newExp.RightOperand = multiplication.RightOperand;
        mutated = true;
        // newExp is typed BinaryOperation, so overload resolution picks Visit(BinaryOperation),
        // not the Visit(Addition) override. Since mutated is already true, that call only advances
        // counter by seven and visits the operands.
        return this.Visit(newExp);
      }
      // Each following check is reached only when the earlier slot did not fire, and it takes the
      // next number.
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Substraction
        BinaryOperation newExp = new Subtraction();
        newExp.LeftOperand = multiplication.LeftOperand;
        newExp.RightOperand = multiplication.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Modulus
        BinaryOperation newExp = new Modulus();
        newExp.LeftOperand = multiplication.LeftOperand;
        newExp.RightOperand = multiplication.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Division
        BinaryOperation newExp = new Division();
        newExp.LeftOperand = multiplication.LeftOperand;
        newExp.RightOperand = multiplication.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      // The cast selects the Visit(BinaryOperation) override, which takes seven more slots and
      // then visits the operands. An untouched multiplication therefore uses eleven numbers in
      // all.
      return this.Visit((BinaryOperation)multiplication);
    }

    /// <summary>
    /// Slot order for a division is Addition, Subtraction, Modulus, Multiplication. Changing this
    /// order renumbers every later slot.
    /// </summary>
    public override IExpression Visit(Division division) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Addition
        BinaryOperation newExp = new Addition();
        newExp.LeftOperand = division.LeftOperand;
        newExp.RightOperand = division.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Substraction
        BinaryOperation newExp = new Subtraction();
        newExp.LeftOperand = division.LeftOperand;
        newExp.RightOperand = division.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Modulus
        BinaryOperation newExp = new Modulus();
        newExp.LeftOperand = division.LeftOperand;
        newExp.RightOperand = division.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Multiplication
        BinaryOperation newExp = new Multiplication();
        newExp.LeftOperand = division.LeftOperand;
        newExp.RightOperand = division.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      // Falls through to the seven general binary slots, as for the other arithmetic operators.
      return this.Visit((BinaryOperation)division);
    }
        
    /// <summary>
    /// Slot order for an addition is Multiplication, Subtraction, Modulus, Division.
    /// </summary>
    public override IExpression Visit(Addition addition) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Multiplication
        BinaryOperation newExp = new Multiplication();
        newExp.LeftOperand = addition.LeftOperand;
        newExp.RightOperand = addition.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Substraction
        BinaryOperation newExp = new Subtraction();
        newExp.LeftOperand = addition.LeftOperand;
        newExp.RightOperand = addition.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Modulus
        BinaryOperation newExp = new Modulus();
        newExp.LeftOperand = addition.LeftOperand;
        newExp.RightOperand = addition.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Division
        BinaryOperation newExp = new Division();
        newExp.LeftOperand = addition.LeftOperand;
        newExp.RightOperand = addition.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)addition);
    }
        
    /// <summary>
    /// Slot order for a subtraction is Addition, Multiplication, Modulus, Division.
    /// </summary>
    public override IExpression Visit(Subtraction subtraction) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Addition
        BinaryOperation newExp = new Addition();
        newExp.LeftOperand = subtraction.LeftOperand;
        newExp.RightOperand = subtraction.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Multiplication
        BinaryOperation newExp = new Multiplication();
        newExp.LeftOperand = subtraction.LeftOperand;
        newExp.RightOperand = subtraction.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Modulus
        BinaryOperation newExp = new Modulus();
        newExp.LeftOperand = subtraction.LeftOperand;
        newExp.RightOperand = subtraction.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Division
        BinaryOperation newExp = new Division();
        newExp.LeftOperand = subtraction.LeftOperand;
        newExp.RightOperand = subtraction.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)subtraction);
    }
        
    /// <summary>
    /// Slot order for a modulus is Addition, Subtraction, Multiplication, Division.
    /// </summary>
    public override IExpression Visit(Modulus modulus) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Addition
        BinaryOperation newExp = new Addition();
        newExp.LeftOperand = modulus.LeftOperand;
        newExp.RightOperand = modulus.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Substraction
        BinaryOperation newExp = new Subtraction();
        newExp.LeftOperand = modulus.LeftOperand;
        newExp.RightOperand = modulus.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Multiplication
        BinaryOperation newExp = new Multiplication();
        newExp.LeftOperand = modulus.LeftOperand;
        newExp.RightOperand = modulus.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Division
        BinaryOperation newExp = new Division();
        newExp.LeftOperand = modulus.LeftOperand;
        newExp.RightOperand = modulus.RightOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)modulus);
    }
        
    /// <summary>
    /// Only two slots, BitwiseOr then ExclusiveOr. With the seven general slots that follow, an
    /// untouched bitwise and uses nine numbers.
    /// </summary>
    public override IExpression Visit(BitwiseAnd bitwiseAnd) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated BitwiseOr
        BinaryOperation newExp = new BitwiseOr();
        newExp.RightOperand = bitwiseAnd.RightOperand;
        newExp.LeftOperand = bitwiseAnd.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated ExclusiveOr
        BinaryOperation newExp = new ExclusiveOr();
        newExp.RightOperand = bitwiseAnd.RightOperand;
        newExp.LeftOperand = bitwiseAnd.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)bitwiseAnd);
    }
        
    /// <summary>
    /// Two slots, BitwiseAnd then ExclusiveOr, followed by the seven general binary slots.
    /// </summary>
    public override IExpression Visit(BitwiseOr bitwiseOr) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated BitwiseAnd
        BinaryOperation newExp = new BitwiseAnd();
        newExp.RightOperand = bitwiseOr.RightOperand;
        newExp.LeftOperand = bitwiseOr.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated ExclusiveOr
        BinaryOperation newExp = new ExclusiveOr();
        newExp.RightOperand = bitwiseOr.RightOperand;
        newExp.LeftOperand = bitwiseOr.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)bitwiseOr);
    }
        
    /// <summary>
    /// Two slots, BitwiseOr then BitwiseAnd, followed by the seven general binary slots.
    /// </summary>
    public override IExpression Visit(ExclusiveOr exclusiveOr) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated BitwiseOr
        BinaryOperation newExp = new BitwiseOr();
        newExp.RightOperand = exclusiveOr.RightOperand;
        newExp.LeftOperand = exclusiveOr.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated BitwiseAnd
        BinaryOperation newExp = new BitwiseAnd();
        newExp.RightOperand = exclusiveOr.RightOperand;
        newExp.LeftOperand = exclusiveOr.LeftOperand;
        mutated = true;
        return this.Visit(newExp);
      }
      return this.Visit((BinaryOperation)exclusiveOr);
    }

    /// <summary>
    /// Seven slots that replace or wrap the whole operation rather than swap its operator. In order
    /// they are: a positive random constant, zero, a negative random constant, unary negation,
    /// unary plus, ones complement and logical not.
    /// </summary>
    public override IExpression Visit(BinaryOperation operation) {

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Random replacement
        var newExp = new CompileTimeConstant();
        // Random.Next excludes its upper bound, so the constant lies between 1 and int.MaxValue
        // minus 1.
        newExp.Value = rand.Next(1, int.MaxValue);
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Zero replacement
        var newExp = new CompileTimeConstant();
        // Replaces the whole operation, operands included, with the constant zero.
        newExp.Value = 0;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Random replacement
        var newExp = new CompileTimeConstant();
        // The upper bound 0 is excluded, so the value lies between Int32.MinValue and -1.
        newExp.Value = rand.Next(Int32.MinValue, 0);
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Unary Negation
        UnaryOperation newExp = new UnaryNegation();
        // The original operation becomes the operand, so a*b turns into -(a*b) instead of being
        // replaced.
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Unary Plus
        UnaryOperation newExp = new UnaryPlus();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Ones Complement
        UnaryOperation newExp = new OnesComplement();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Logical Not
        UnaryOperation newExp = new LogicalNot();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }
      
      // Otherwise the operands are visited, so nested operations take their slots too.
      return base.Visit(operation);
    }

    /// <summary>
    /// Same seven slots as for binary operations, in the same order, applied to a unary expression
    /// such as -x.
    /// </summary>
    public override IExpression Visit(UnaryOperation operation) {
      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Random replacement
        var newExp = new CompileTimeConstant();
        newExp.Value = rand.Next(1, int.MaxValue);

        mutated = true;
        return this.Visit(newExp);
      }


      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Zero replacement
        var newExp = new CompileTimeConstant();
        newExp.Value = 0;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Random replacement
        var newExp = new CompileTimeConstant();
        newExp.Value = rand.Next(Int32.MinValue, 0);
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Unary Negation
        UnaryOperation newExp = new UnaryNegation();
        // Wrapping the unary operation itself gives, for example, -(-x) from -x.
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Unary Plus
        UnaryOperation newExp = new UnaryPlus();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Ones Complement
        UnaryOperation newExp = new OnesComplement();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }

      counter++;
      if (!this.mutated && this.visitedHash.Contains(this.counter)) {
        this.visitedHash.Remove(this.counter);
        //Mutated Logical Not
        UnaryOperation newExp = new LogicalNot();
        newExp.Operand = operation;
        mutated = true;
        return this.Visit(newExp);
      }
      // Reached when no slot fired. It hands the expression back to the base mutator so its
      // operand is still walked.
      return base.Visit(operation);
    }
  }

  /// <summary>
  /// Entry point that validates the input path and passes the loaded module to generate.
  /// </summary>
  class Program {
    public static CSharpSourceEmitter.SourceEmitterOutputString sourceEmitterOutput;

    /// <summary>
    /// Only args[0] is read. Any further argument has no effect.
    /// </summary>
    static void Main(string[] args) {
      if (args == null || args.Length == 0) {
        Console.WriteLine("usage: PeToPe [path]fileName.ext [decompile]");
        return;
      }
      HostEnvironment host = new HostEnvironment();
      // The as cast yields null when the loaded unit is not a module, which the next check
      // catches.
      IModule module = host.LoadUnitFrom(args[0]) as IModule;
      // Dummy.Module and Dummy.Assembly are the placeholders the host returns when it cannot read
      // a module from the file.
      if (module == null || module == Dummy.Module || module == Dummy.Assembly) {
        Console.WriteLine(args[0] + " is not a PE file containing a CLR module or assembly.");
        return;
      }
      else {
        generate(module, host);
      }
    }

    public static void generate(IModule module, HostEnvironment host) {
      Console.WriteLine("      ****************************************************************");
      Console.WriteLine("      *                    PexMutator Started!                       *");
      Console.WriteLine("      *                                                              *");
      Console.WriteLine("      ****************************************************************");


      PdbReader pdbReader = null;
      PdbWriter pdbWriter = null;

      // The PDB is looked for only beside the module, with the same name and a .pdb extension.
      string pdbFile = Path.ChangeExtension(module.Location, "pdb");
      if (File.Exists(pdbFile)) {
        var pdbStream = File.OpenRead(pdbFile);
        pdbReader = new PdbReader(pdbStream, host);
      }
      // A using statement on a null reference skips Dispose, so this block also serves modules
      // with no PDB.
      using (pdbReader) {
        // Turns raw IL into expression trees so the visitors can replace individual operations.
        module = Decompiler.GetCodeModelFromMetadataModel(host, module, pdbReader);

        // The four visitors are given to mutants through its fields before its Visit call. Within
        // this file that call is their only use.
        Mutants mutants = new Mutants(host, pdbReader);

        ExpressionMutantGenerator expressionMutantGenerator = new ExpressionMutantGenerator(host, pdbReader);
        ExpressionMutantRetriever expressionMutantRetriever = new ExpressionMutantRetriever(host, pdbReader);
        ConditionMutantGenerator conditionMutantGenerator = new ConditionMutantGenerator(host, pdbReader);
        OriginalVisitor originalVisitor = new OriginalVisitor(host, pdbReader);
        mutants.expressionMutantGenerator = expressionMutantGenerator;
        mutants.conditionMutantGenerator = conditionMutantGenerator;
        mutants.expressionMutantRetriever = expressionMutantRetriever;
        mutants.originalVisitor = originalVisitor;

        // Visit returns the module that is then written out. Its Location is reused below to place
        // the output file.
        module = mutants.Visit(module);

        // The meta-program is written beside the module, its name prefixed.
        string mutatedLocation = Path.Combine(Path.GetDirectoryName(module.Location), "Mutated_" + Path.GetFileName(module.Location));
        // File.Create replaces any existing file of that name.
        var peStream = File.Create(mutatedLocation);

        // Without a PDB reader, the module is written with no debug information.
        if (pdbReader == null) {
          PeWriter.WritePeToStream(module, host, peStream);
        }
        else {
          // The PDB writer is disposed when the block ends, before peStream is closed.
          using (PdbWriter writer = pdbWriter = new PdbWriter(Path.ChangeExtension(mutatedLocation, "pdb"), pdbReader)) {
            PeWriter.WritePeToStream(module, host, peStream, pdbReader, pdbReader, pdbWriter);
          }
        }
        peStream.Close();
        Console.WriteLine();
        Console.WriteLine("****** Successfully Finished!");
        // mutantNumber is a static counter on Mutants. It is printed both as the mutant count and
        // as the constraint count.
        Console.WriteLine("****** Generated Mutant Number: " + Mutants.mutantNumber);
        Console.WriteLine("****** Generated Meta-Program: " + mutatedLocation);
        Console.WriteLine("****** Generated Mutant-Killing Constraint Number: " + Mutants.mutantNumber);
      }
    }
  }

}
