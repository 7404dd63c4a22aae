using Reflector.CodeModel;



namespace MethodSeqGenerator
{
  /// <summary>
  /// Pairs a method declaration with the library it came from.
  /// </summary>
  internal class IMethodDeclarationWrapper
    {
        public IMethodDeclaration imdObj;
        public string dllName; //name of the dll when all the methods are being collected.
    }
}
