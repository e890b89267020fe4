using DBUtility.DatabaseHandler;
using DBUtility.Resources;
using log4net;

namespace DBUtility
{
   /// <summary>
   /// This class contains the main entry point to the DBUtility dbupgrade executable. 
   /// </summary>
   class Program
   {
      #region Private Member Variables

      private static readonly ILog log = LogManager.GetLogger(typeof(Program));

      #endregion

      /// <summary>
      /// The process exit code is the integer value of the result returned by Process.
      /// </summary>
      static int Main(string[] args)
      {
         var dbUtility = new DBUtility();
         var retVal = dbUtility.Process(args);

         log.DebugFormat(DBUtilityStrings.ProgramExitMessage, retVal, (int)retVal);
         return (int)retVal;
      }
   }
}
