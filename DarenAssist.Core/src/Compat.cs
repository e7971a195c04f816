/*
 * Adds, as C# extension members, a string Replace that takes a StringComparison and the
 * HttpStatusCode.TooManyRequests value 429.
 */
using System.Net;
using System.Text;

namespace DarenAssist.Core;

/// <summary>Members that netstandard2.0 and Polyfill lack.</summary>
internal static class Compat
{
    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            int start = 0, found;
            // Each match found from start is replaced and the search resumes after it. With
            // OrdinalIgnoreCase, "aXa" with x replaced by "-" gives "a-a".
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}
