namespace PexAvoidBranches
{
   public class Dummy
    {
       public static  void dummy() 
       {

       }

       /// <summary>
       /// Check is the method the infection tracker looks for by full name and a single bool
       /// parameter, so renaming it or changing its signature stops state from ever being marked
       /// infected.
       /// </summary>
       public static void Check(bool value)
       {
           if (value)
           { 
               A();
           }
           else
           {
               B();
           }
       }

       private static void A()
       {

       }

      private static void B()
      { 
      
      }

    }
}
