using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GALREVAN.Framework.Common;

public static class StringExtensions
{
    /// <summary>
    /// A code made from a name: lower case, accents dropped, the other characters joined by '-'.
    /// "Điện thoại & Máy tính" gives "dien-thoai-may-tinh".
    /// </summary>
    public static string ToUniqueName(this string value)
    {
        // 'đ' is a letter of its own, not 'd' with an accent, so Unicode decomposition keeps it.
        var decomposed = value.ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        var withoutAccents = new string(decomposed
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray());
        return Regex.Replace(withoutAccents, "[^a-z0-9]+", "-").Trim('-');
    }

    /// <summary>
    /// The same string always gives the same Guid.
    /// </summary>
    public static Guid GenerateGuidFromString(this string value)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
