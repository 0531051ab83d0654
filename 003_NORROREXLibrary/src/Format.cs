using System;
using System.Text.RegularExpressions;

namespace NORROREX.Library
{
    /// <summary>
    /// General format tools. Not specific to file formats.
    /// </summary>
    public class Format
    {
        private static bool ranUnitTest = false;

        private Format() { }

        public static string CleanInvalidXmlChars(string text)
        {
            // From xml spec valid chars: 
            // #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]     
            // any Unicode character, excluding the surrogate blocks, FFFE, and FFFF. 
            // Characters above FFFF are kept as complete surrogate pairs; lone surrogates are removed.
            string re = @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]";
            return Regex.Replace(text, re, "");
        }

        /// <summary>
        /// Round to significant digits
        /// </summary>
        /// <param name="d"></param>
        /// <param name="digits"></param>
        /// <returns></returns>
        public static double RoundToSigDigits(double d, int digits)
        {
            // Zero returns early because Log10(0) is negative infinity.
            if (d == 0) return d;
            // Negatives are rounded on their magnitude, so Log10 always gets a positive value.
            if (d < 0) return -RoundToSigDigits(-d, digits);

            // scale puts d/scale in [0.1, 1), so rounding to digits decimals keeps digits
            // significant digits. For 1234.5 with 2 digits: scale 10000, 0.12345 rounds to 0.12,
            // giving 1200.
            double scale = Math.Pow(10, Math.Floor(Math.Log10(d)) + 1);
            return scale * Math.Round(d / scale, digits);
        }

        public static string FormatSigDigits(double n, int s)
        {
            return Format.RoundToSigDigits(n, s).ToString("G7");    // General, 7 significant digits
        }

        public static void UnitTestFormatSize()
        {
            if (Format.ranUnitTest == false)
            {
                // The flag is set before the calls because FormatSize calls back here, and this
                // stops the recursion.
                Format.ranUnitTest = true;

                // Results are discarded, so only an exception would show a failure.
                Format.FormatSize(-1, 3);

                // Small sizes
                Format.FormatSize(0, 0);
                Format.FormatSize(0, 1);
                Format.FormatSize(0, 3);
                Format.FormatSize(1, 3);
                Format.FormatSize(1024, 3);
                Format.FormatSize(1048576, 3);
                Format.FormatSize(1073741824, 3);       // 1 GB
                Format.FormatSize(1.073741824E09, 0);   // 1 GB
                Format.FormatSize(-1.073741824E09, 0);
                Format.FormatSize(1.073741824E09, 1);   // 1 GB
                Format.FormatSize(-1.073741824E09, 1);
                Format.FormatSize(-1024, 3);
                Format.FormatSize(-1048576, 3);
                Format.FormatSize(-1073741824, 3);
            }

        }

        /// <summary>
        /// Format a file size as KB, MB, GB, TB
        /// </summary>
        /// <param name="size">size in bytes</param>
        /// <param name="figures">Number of significant figures to display</param>
        /// <returns></returns>
        public static string FormatSize(double size, int figures)
        {
            // Runs the self-test on the first call only.
            Format.UnitTestFormatSize();

            double tb = Math.Pow(2, 40);
            double gb = Math.Pow(2, 30);
            double mb = Math.Pow(2, 20);
            double kb = Math.Pow(2, 10);

            // Units are powers of 1024, and negative sizes fall to the bytes form. 1536 with 3
            // figures gives 1536/1024 = 1.5, shown as "1.5 KB".
            if (size >= tb)
                return Format.FormatSigDigits(size / tb, figures) + " TB";
            else
                if (size >= gb)
                    return Format.FormatSigDigits(size / gb, figures) + " GB";
                else
                    if (size >= mb)
                        return Format.FormatSigDigits(size / mb, figures) + " MB";
                    else
                        if (size >= kb)
                            return Format.FormatSigDigits(size / kb, figures) + " KB";
                        else
                            return ((long)size).ToString("D") + " bytes";
        }
    }
}
