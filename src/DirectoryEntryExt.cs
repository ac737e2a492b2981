/*
 * Reads only the first value of an attribute and unboxes it to T; a missing attribute, or a stored
 * value of a type other than T, yields default(T).
 */
using System.DirectoryServices;

namespace GalriVik
{
    internal static class DirectoryEntryExt
    {
        public static T GetPropertyValue<T>(this DirectoryEntry entry, string property)
        {
            T result = default(T);

            var pvc = entry.Properties[property];
            if (pvc.Count > 0)
            {
                try
                {
                    result = (T)entry.Properties[property][0];
                }
                catch { }
            }

            return result;
        }
    }
}
