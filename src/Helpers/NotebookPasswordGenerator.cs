using System.Security.Cryptography;

namespace Galvaza.Shared.Notebook.Helpers;

public static class NotebookPasswordGenerator
{
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*-_=+?";
    private const string All = Upper + Lower + Digits + Symbols;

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
            password = RandomNumberGenerator.GetString(All, length);
        }
        while (!password.AsSpan().ContainsAny(Upper) || !password.AsSpan().ContainsAny(Lower) ||
               !password.AsSpan().ContainsAny(Digits) || !password.AsSpan().ContainsAny(Symbols));

        return password;
    }
}
