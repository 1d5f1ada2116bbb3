using System.Collections.Generic;
using System.Linq;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// Builds the column, placeholder and condition lists of the builders' SQL from column names.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>"a,b" with an empty prefix, "@a,@b" with "@".</summary>
        public static string ToSplitString(this List<string> list, string separator, string prefix)
        {
            return string.Join(separator, list.Select(name => prefix + name));
        }

        /// <summary>"a=@a AND b=@b".</summary>
        public static string ToWhereString(this List<string> list, string separator, string prefix)
        {
            return list.ToWhereString(new List<string>(), separator, prefix);
        }

        /// <summary>
        /// As ToWhereString, but a column that is also SET gets the parameter "@a_1", the name
        /// that BuilderBase.GetCUDParameters gives it.
        /// </summary>
        public static string ToWhereString(this List<string> list, List<string> setColumns, string separator, string prefix)
        {
            return string.Join(separator, list.Select(name => name + "=" + prefix + name + (setColumns.Contains(name) ? "_1" : "")));
        }

        /// <summary>"a=@a,b=@b".</summary>
        public static string ToUpdateSetString(this List<string> list, string separator, string prefix)
        {
            return string.Join(separator, list.Select(name => name + "=" + prefix + name));
        }
    }
}
