using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace StreamMixDisplay.Services.RemoteSource;

internal static class LocalFileId
{
    private const string Prefix = "file-";

    public static bool IsLocalId(string value)
    {
        // The id is "file-" plus 24 lowercase hex digits, 29 characters in all.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal) || value.Length != Prefix.Length + 24)
            return false;

        for (var i = Prefix.Length; i < value.Length; i++)
        {
            var c = value[i];
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                return false;
        }

        return true;
    }

    public static string Make(string fullPath, long? size, long? modified, long? created, long? changed, UInt128? fileId)
    {
        // Fields are joined with NUL so neighbouring values cannot run together. A missing size
        // becomes -1, other missing values become 0.
        var material = string.Join('\0',
            fullPath,
            size.GetValueOrDefault(-1).ToString(CultureInfo.InvariantCulture),
            modified.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            created.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            changed.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            fileId.GetValueOrDefault().ToString("x32", CultureInfo.InvariantCulture));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Keeps 12 of the 32 SHA-256 bytes, lowercased to match IsLocalId.
        return Prefix + Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
    }
}
