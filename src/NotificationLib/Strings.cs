/*
 * String extension methods that return at most the first or last n characters. A negative n is
 * treated as its absolute value, and null or empty input is returned unchanged.
 */
using System;


namespace NotificationLib
{

internal static class Strings
{

    public static string Left(this string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) {
            return value;
        }

        // Math.Abs throws OverflowException for int.MinValue.
        maxLength = Math.Abs(maxLength);

        return (value.Length <= maxLength
               ? value
               : value.Substring(0, maxLength)
               );
    }

    public static string Right(this string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) {
            return value;
        }

        maxLength = Math.Abs(maxLength);

        // For "abcdef".Right(2), i = 6 - 2 = 4 and Substring(4, 2) returns "ef".
        var i = (maxLength > value.Length ? value.Length : value.Length - maxLength);
        return (value.Length <= maxLength
               ? value
               : value.Substring(i, maxLength)
               );
    }

}

}
