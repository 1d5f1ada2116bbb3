using System.Collections;
using System.Linq;
using System.Text;

namespace QWPlatform.SystemLibrary.Utils
{
    public static class Strings
    {
        /// <summary>The MD5 digest of the text's UTF-8 bytes, as lower-case hex.</summary>
        public static string MD5(string text)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return System.Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// The MD5 of an object's text; a dictionary's text is its "key=value" pairs, so equal
        /// contents give equal digests.
        /// </summary>
        public static string ObjectToMD5(this object obj)
        {
            if (obj is IDictionary dictionary)
            {
                return MD5(string.Join(";", dictionary.Keys.Cast<object>().Select(key => key + "=" + dictionary[key])));
            }
            return MD5(obj == null ? string.Empty : obj.ToString());
        }
    }
}
