// Replacement for Chillitom's ToStringBuilder<T> (not served): lists the chosen members of an
// object, on one line or one member a line.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;

namespace Chillitom
{
   public class ToStringBuilder<T>
   {
      private readonly List<KeyValuePair<string, Func<T, object>>> members = new List<KeyValuePair<string, Func<T, object>>>();
      private bool multiLine;

      public ToStringBuilder<T> Include(Expression<Func<T, object>> member)
      {
         Expression body = member.Body;
         if (body is UnaryExpression)
            body = ((UnaryExpression)body).Operand;
         members.Add(new KeyValuePair<string, Func<T, object>>(((MemberExpression)body).Member.Name, member.Compile()));
         return this;
      }

      public ToStringBuilder<T> MultiLine(bool value)
      {
         multiLine = value;
         return this;
      }

      public ToStringBuilder<T> Compile()
      {
         return this;
      }

      public string Stringify(T target)
      {
         var sb = new StringBuilder(typeof(T).Name).Append(multiLine ? "{" + Environment.NewLine : "{");
         for (int i = 0; i < members.Count; i++)
         {
            if (multiLine) sb.Append("  ");
            sb.Append(members[i].Key).Append(" = ").Append(members[i].Value(target));
            if (i < members.Count - 1) sb.Append(multiLine ? "," + Environment.NewLine : ", ");
         }
         return sb.Append(multiLine ? Environment.NewLine + "}" : "}").ToString();
      }
   }
}
