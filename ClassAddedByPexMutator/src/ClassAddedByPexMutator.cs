using System.IO;

/// <summary>
/// Shared log writers for executed and weakly killed mutants.
/// </summary>
public class ClassAddedByPexMutator
{
    public static StreamWriter pexExecutedMutants;
    public static StreamWriter pexWeakKilledMutants;

    static ClassAddedByPexMutator()
    {
        // Opened once when the type is first used; true appends, so earlier runs' lines are kept.
        pexExecutedMutants = new StreamWriter("c:\\MutantExecuted", true);
        // If either open throws, the type fails to initialize and later uses throw.
        pexWeakKilledMutants = new StreamWriter("c:\\MutantWeakKilled", true);
    }
}
