namespace sample
{
    public class Class1
    {
        /// <summary>
        /// The sum of the integers from a to b; 0 when a is greater than b.
        /// </summary>
        public static int sum(int a, int b)
        {
            int total = 0;
            for (int i = a; i <= b; i++)
            {
                total += i;
            }
            return total;
        }

        /// <summary>
        /// The middle one of the three values.
        /// </summary>
        public int mid(int x, int y, int z)
        {
            if (x < y)
            {
                if (y < z) return y;
                return x < z ? z : x;
            }
            if (x < z) return x;
            return y < z ? z : y;
        }
    }
}
