using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DBUtility.Utilities
{
   /// <summary>
   /// Reads the statements of a script file one by one. A line holding only a batch delimiter
   /// ("GO" for SQL Server, "/" for Oracle) or a line ending in ";" closes a statement; the
   /// delimiter and the trailing ";" are not part of it.
   /// </summary>
   public class SQLCommandReader : IEnumerable<string>, IDisposable
   {
      private readonly StreamReader reader;
      private readonly bool skipComments;

      /// <param name="pFileName">the script file</param>
      /// <param name="pSkipComments">true to leave out lines that start with "--"</param>
      public SQLCommandReader(string pFileName, bool pSkipComments)
      {
         reader = new StreamReader(pFileName, Encoding.UTF8, true);
         skipComments = pSkipComments;
      }

      public IEnumerator<string> GetEnumerator()
      {
         var statement = new StringBuilder();
         string line;
         while ((line = reader.ReadLine()) != null)
         {
            string trimmed = line.Trim();
            if (skipComments && trimmed.StartsWith("--", StringComparison.Ordinal))
            {
               continue;
            }
            if (trimmed.Equals("GO", StringComparison.OrdinalIgnoreCase) || trimmed == "/")
            {
               if (statement.ToString().Trim().Length > 0)
                  yield return statement.ToString().Trim();
               statement.Length = 0;
               continue;
            }
            statement.AppendLine(line);
            if (trimmed.EndsWith(";", StringComparison.Ordinal) && !InsideBlock(statement.ToString()))
            {
               string text = statement.ToString().Trim();
               yield return text.Substring(0, text.Length - 1).Trim();
               statement.Length = 0;
            }
         }
         if (statement.ToString().Trim().Length > 0)
            yield return statement.ToString().Trim();
      }

      /// <summary>A procedure body (CREATE ... PROCEDURE/FUNCTION/TRIGGER) holds inner ";" and ends only at its delimiter line.</summary>
      private static bool InsideBlock(string pStatement)
      {
         string upper = pStatement.TrimStart().ToUpperInvariant();
         return upper.StartsWith("CREATE", StringComparison.Ordinal) &&
            (upper.Contains(" PROCEDURE ") || upper.Contains(" FUNCTION ") || upper.Contains(" TRIGGER ") || upper.Contains(" PROC "));
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      public void Dispose()
      {
         reader.Dispose();
      }
   }
}
