/*
 * Picks a converter by the source file's extension and reports whether an extension is
 * convertible. Only the ".stor" converter receives the path at construction; that converter opens
 * the storage file in its constructor.
 */
using System;
using System.Linq;

namespace LANTAVEX.Common.IO.Converters
{
    public class Converter
    {
        /// <summary>
        /// Entries include the leading dot, the same form Path.GetExtension returns.
        /// </summary>
        public static string[] ConvertibleExtensions = new string[] { ".stor" , ".storold" , ".chdata" };

        public static IConverter GetConverter(string srcFile)
        {
            string extension = System.IO.Path.GetExtension(srcFile);

            // The switch compares exactly, so ".STOR" or a file without an extension reaches the
            // default and throws.
            switch (extension)
            {
                case ".stor":
                    return new StorToProjConverter(srcFile);
                case ".storold":
                    return new StorOldToProjConverter();
                case ".chdata":
                    return new ChDataToProjConverter();
                default:
                    throw new NotSupportedException($"Расширение \"{System.IO.Path.GetExtension(srcFile)}\" не поддерживается.");
            }
        }


        /// <summary>
        /// Expects the dotted form, e.g. ".stor"; the match is case-sensitive.
        /// </summary>
        public static bool IsExtensionConvertible(string extension)
        {
            return ConvertibleExtensions.Contains(extension);
        }
    }
}
