using System.Security.Cryptography;

namespace Galvaza.Shared.Notebook.Helpers;

public static class NotebookPasswordGenerator
{
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*-_=+?";

    /// <summary>
    /// Draws from all four kinds of character until the password holds each of them, so the
    /// length must be at least four.
    /// </summary>
    public static string GenerateStrongPassword(int length)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 4);

        string password;
        do
        {
            password = RandomNumberGenerator.GetString(Upper + Lower + Digits + Symbols, length);
        }
        while (password.IndexOfAny(Upper.ToCharArray()) < 0 || password.IndexOfAny(Lower.ToCharArray()) < 0 ||
               password.IndexOfAny(Digits.ToCharArray()) < 0 || password.IndexOfAny(Symbols.ToCharArray()) < 0);

        return password;
    }
}
