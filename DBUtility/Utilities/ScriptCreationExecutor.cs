using System;
using System.IO;
using System.Text;
using DBUtility.DatabaseHandler;

namespace DBUtility.Utilities
{
   /// <summary>
   /// Writes the statements of script files into one script file, each formatted by the handler
   /// for its database's script tool.
   /// </summary>
   public class ScriptCreationExecutor : IDisposable
   {
      private readonly StreamWriter writer;
      private readonly IDatabaseHandler handler;

      public ScriptCreationExecutor(string pScriptFile, IDatabaseHandler pHandler)
      {
         writer = new StreamWriter(pScriptFile, false, new UTF8Encoding(false));
         handler = pHandler;
      }

      public void ExecuteSQLFile(string pFileName)
      {
         using (SQLCommandReader reader = new SQLCommandReader(pFileName, true))
         {
            foreach (string statement in reader)
            {
               writer.WriteLine(handler.FormatStatementForScript(statement));
            }
         }
      }

      public void Dispose()
      {
         writer.Dispose();
      }
   }
}
