namespace ExternalLib
{
    /// <summary>
    /// A computation outside the benchmark classes, whose result the exploration cannot see into.
    /// </summary>
    public static class ExternalObj
    {
        public static int Compute(int value)
        {
            return 2 * value - 1;
        }
    }
}
