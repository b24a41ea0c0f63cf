/*
 * String and collection helpers: enum parsing and checks, newline normalisation, and joining lists
 * or dictionaries with a separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MilaLia.Neutro.Agent
{
    internal static class Extensions
    {
        /// <summary>
        /// Enum.Parse is case-sensitive here and throws for a name that is not defined, so callers
        /// can use IsEnum to check first.
        /// </summary>
        public static T ParseToEnum<T>(this String valueStr)
        {
            return (T)Enum.Parse(typeof(T), valueStr);
        }

        /// <summary>
        /// IsDefined matches the exact member name. The catch returns false instead of throwing
        /// when the string is null or T is not an enum.
        /// </summary>
        public static Boolean IsEnum<T>(this String valueStr)
        {
            try
            {
                return Enum.IsDefined(typeof(T), valueStr);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Boolean IsBlank(this String value)
        {
            return value.Trim() == String.Empty;
        }

        /// <summary>
        /// Each line is re-emitted with AppendLine, so mixed "\n" and "\r\n" become
        /// Environment.NewLine and a final newline is always added. For example, "a\nb" gives "a"
        /// NL "b" NL. Null or empty input gives "".
        /// </summary>
        public static String FixLineFeeds(this String message)
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(message))
            {               
                using (StringReader sr = new StringReader(message))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        sb.AppendLine(line);
                    }                    
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The separator goes only between items. For example, [1, 2, 3] joined with ", " gives "1,
        /// 2, 3"; an empty list gives "".
        /// </summary>
        public static String ToString<TValue>(this IList<TValue> values, string separator)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                sb.Append(values[i]);
                if (i < values.Count - 1)
                {
                    sb.Append(separator);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each entry is written as "key (value)". count only advances when a separator is
        /// appended, so the last entry has none. For example, {a:1, b:2} joined with "; " gives "a
        /// (1); b (2)".
        /// </summary>
        public static String ToString<TValue>(this IDictionary<String, TValue> dictionary, String separator)
        {
            StringBuilder sb = new StringBuilder();
            int count = 1;
            foreach (var kvp in dictionary)
            {                
                sb.Append(kvp.Key + " (" + kvp.Value + ")");
                if (count < dictionary.Count)
                {
                    sb.Append(separator);
                    count++;
                }
            }
            return sb.ToString();
        }
    }
}
