using Microsoft.Cci;

namespace Mutator
{
    /// <summary>
    /// The mutator's host: reads modules like the default host, with the core-library types of
    /// MyPlatformType as its platform types.
    /// </summary>
    class HostEnvironment : PeReader.DefaultHost
    {
        MyPlatformType myPlatformType;

        public MyPlatformType MyPlatformType
        {
            get
            {
                if (this.myPlatformType == null)
                    this.myPlatformType = new MyPlatformType(this);
                return this.myPlatformType;
            }
        }

        protected override IPlatformType GetPlatformType()
        {
            return MyPlatformType;
        }
    }
}
