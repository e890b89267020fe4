// Replacement for Kajabity.Tools.Java (not served): a Java properties file read into and written
// from a Hashtable, with the members DBUtility calls.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
   public class ParseException : Exception
   {
      public ParseException(string message) : base(message) { }
   }

   public class JavaProperties : Hashtable
   {
      public void SetProperty(string key, string value)
      {
         this[key] = value;
      }

      /// <summary>Reads key=value, key:value or "key value" lines; # and ! start comments, a
      /// trailing backslash continues a line.</summary>
      public void Load(Stream stream)
      {
         var reader = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1"));
         string line;
         while ((line = reader.ReadLine()) != null)
         {
            line = line.TrimStart();
            if (line.Length == 0 || line[0] == '#' || line[0] == '!')
               continue;
            while (EndsWithContinuation(line))
            {
               string next = reader.ReadLine();
               line = line.Substring(0, line.Length - 1) + (next == null ? "" : next.TrimStart());
            }
            int i = 0;
            var key = new StringBuilder();
            while (i < line.Length && line[i] != '=' && line[i] != ':' && !char.IsWhiteSpace(line[i]))
               i = Unescape(line, i, key);
            while (i < line.Length && char.IsWhiteSpace(line[i]))
               i++;
            if (i < line.Length && (line[i] == '=' || line[i] == ':'))
               i++;
            while (i < line.Length && char.IsWhiteSpace(line[i]))
               i++;
            var value = new StringBuilder();
            while (i < line.Length)
               i = Unescape(line, i, value);
            this[key.ToString()] = value.ToString();
         }
      }

      public void Store(Stream stream, string comments)
      {
         var writer = new StreamWriter(stream, Encoding.GetEncoding("ISO-8859-1"));
         if (comments != null)
            writer.WriteLine("#" + comments);
         writer.WriteLine("#" + DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture));
         foreach (DictionaryEntry entry in this)
            writer.WriteLine(Escape(entry.Key.ToString(), true) + "=" + Escape(Convert.ToString(entry.Value, CultureInfo.InvariantCulture), false));
         writer.Flush();
      }

      private static bool EndsWithContinuation(string line)
      {
         int slashes = 0;
         for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--)
            slashes++;
         return slashes % 2 == 1;
      }

      private static int Unescape(string line, int i, StringBuilder into)
      {
         char c = line[i];
         if (c != '\\' || i + 1 >= line.Length)
         {
            into.Append(c);
            return i + 1;
         }
         char e = line[i + 1];
         switch (e)
         {
            case 't': into.Append('\t'); return i + 2;
            case 'n': into.Append('\n'); return i + 2;
            case 'r': into.Append('\r'); return i + 2;
            case 'f': into.Append('\f'); return i + 2;
            case 'u':
               int code;
               if (i + 6 > line.Length || !int.TryParse(line.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                  throw new ParseException("Malformed \\uxxxx encoding in: " + line);
               into.Append((char)code);
               return i + 6;
            default: into.Append(e); return i + 2;
         }
      }

      private static string Escape(string text, bool isKey)
      {
         var sb = new StringBuilder();
         foreach (char c in text)
         {
            if (c == '\\' || c == '=' || c == ':' || c == '#' || c == '!' || (isKey && c == ' '))
               sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c > 0xff) sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
            else sb.Append(c);
         }
         return sb.ToString();
      }
   }
}
