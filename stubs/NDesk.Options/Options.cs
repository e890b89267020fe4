// Stand-in for NDesk.Options (not served): the names the code uses, handed on to the served Mono.Options.
using System.Collections.Generic;

namespace NDesk.Options
{
   public class OptionException : System.Exception
   {
      public OptionException(string message, System.Exception innerException)
         : base(message, innerException)
      {
      }
   }

   public class OptionSet : Mono.Options.OptionSet
   {
      public new List<string> Parse(IEnumerable<string> arguments)
      {
         try
         {
            return base.Parse(arguments);
         }
         catch (Mono.Options.OptionException e)
         {
            throw new OptionException(e.Message, e);
         }
      }
   }
}
