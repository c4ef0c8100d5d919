using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace EtsReference.Format
{
    /// <summary>Reads a group address given as text.</summary>
    public static class GroupAddressText
    {
        /// <summary>Parses a group address given as text: 3 levels
        /// ('main/middle/sub', up to 31/7/255), 2 levels ('main/sub', up to
        /// 31/2047) or the raw value alone ('0' up to '65535'), decimal and
        /// separated by '/'. Null, empty input, input with other characters
        /// and values out of range give null.
        /// </summary>
        /// <param name="text">The text to read.</param>
        /// <returns>The group address's raw value, or null.</returns>
        public static int? Parse(string text)
        {
            if (text == null)
                return null;
            // Only the outer text is trimmed; a space around '/' makes TryParse fail. An empty
            // text gives one empty piece, which also fails.
            var pieces = text.Trim().Split('/');
            var values = new int[pieces.Length];
            for (int index = 0; index < pieces.Length; index++)
                if (!int.TryParse(pieces[index], NumberStyles.None, CultureInfo.InvariantCulture, out values[index]))
                    return null;
            switch (pieces.Length)
            {
                case 1 when values[0] <= 0xffff:
                    return values[0];
                case 2 when values[0] <= 31 && values[1] <= 2047:
                    // 2 levels: 5 bits main, 11 bits sub; 0/260 is 260.
                    return (values[0] << 11) | values[1];
                case 3 when values[0] <= 31 && values[1] <= 7 && values[2] <= 255:
                    // 3 levels: 5, 3 and 8 bits; 0/1/4 is 256 + 4 = 260.
                    return (values[0] << 11) | (values[1] << 8) | values[2];
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether a text is a group address id (GA-n, where n is decimal
        /// digits; the id may come after a prefix of letters, digits, '-',
        /// '.' and '_' that ends in '_').
        /// </summary>
        public static bool IsId(string text)
        {
            if (text == null)
                return false;
            // The last "GA-" is taken, so in "x_GA-1_GA-2" the digits are "2" and the prefix is
            // "x_GA-1_".
            int start = text.LastIndexOf("GA-", StringComparison.Ordinal);
            // At the start, or right after '_'; "XGA-5" is not an id.
            if (start < 0 || (start > 0 && text[start - 1] != '_'))
                return false;
            string digits = text.Substring(start + 3);
            return digits.Length > 0 && digits.All(c => c >= '0' && c <= '9')
                && text.Substring(0, start).All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_');
        }

        // main/middle/sub with 5, 3 and 8 bits from an address's value (260
        // decimal is 0/1/4).
        public static string ThreeLevel(int value)
        {
            // The masks keep values above 65535 in range; only the low 16 bits are shown.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}/{1}/{2}", (value >> 11) & 0x1f, (value >> 8) & 0x07, value & 0xff);
        }
    }
}
