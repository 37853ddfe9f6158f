/*
 * Encrypts stored passwords with Windows DPAPI bound to the current user and returns base64, and
 * reverses the process. Plaintext byte buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;

namespace PriraFen.Services;

public static class PasswordProtector
{
    public static string Protect(string password)
    {
        if (string.IsNullOrEmpty(password)) return "";
        var bytes = Encoding.UTF8.GetBytes(password);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        CryptographicOperations.ZeroMemory(bytes);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Blank input, invalid base64, or data DPAPI cannot decrypt (such as another user's) yields an
    /// empty string instead of an exception.
    /// </summary>
    public static string Unprotect(string protectedPassword)
    {
        if (string.IsNullOrWhiteSpace(protectedPassword)) return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (CryptographicException) { return ""; }
        catch (FormatException) { return ""; }
    }
}
