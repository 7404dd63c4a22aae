/*
 * Makes an object-creation expression that always prints as one fixed string and takes its hash
 * code from that string.
 */
namespace MethodSeqGenerator
{
    using Reflector.CodeModel.Memory;
    using System.Runtime.CompilerServices;

    internal class MyObjectCreateExpression : ObjectCreateExpression
    {
        public override string ToString()
        {
            return "null_exception";
        }

        public override int GetHashCode()
        {
            // Because ToString is constant, every instance of this class yields the same hash
            // code.
            return this.ToString().GetHashCode();
        }
    }
}
