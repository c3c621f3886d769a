/*
 * Validates usernames and derives two strings from each accepted one: a display name in Unicode
 * normalization form C, and an identity key that also folds ASCII capitals to lower case.
 * TryNormalize is the single gate. Equals, IsCanonicalDisplayName and the shared Comparer all call
 * it, so a value it rejects never compares equal to a different string instance and always hashes
 * to 0. The repertoire check runs on the raw input; the shape check runs on the normalized result,
 * and both consult Unicode32AssignedRepertoire.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Quarivio.Identity;

internal static class UsernameIdentity
{
    /// <summary>
    /// The character limit is applied both before and after normalization, because NFC can change a
    /// string's length.
    /// </summary>
    internal const int MaximumCharacters = 256;
    internal const int MaximumUtf8Bytes = 256;
    /// <summary>
    /// Throws on input it cannot encode instead of substituting, so the byte count below turns such
    /// a string into a rejection.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static readonly IEqualityComparer<string> Comparer =
        new CanonicalUsernameComparer();

    /// <summary>
    /// Returns false with both outputs null on any rejection, and a null input is rejected by
    /// IsNullOrWhiteSpace. The order matters: normalization may throw or change the string, so the
    /// length and shape checks are repeated on its result.
    /// </summary>
    internal static bool TryNormalize(string value, out string displayName, out string identityKey)
    {
        displayName = null;
        identityKey = null;

        // Surrounding whitespace is a complete rejection rule. Trim() is used
        // only as an invariant check; the input is never silently rewritten.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumCharacters
            || !StringComparer.Ordinal.Equals(value, value.Trim())
            || !HasPinnedUnicodeRepertoire(value))
        {
            return false;
        }

        string normalized;
        try
        {
            normalized = value.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Normalization can compose or expand characters, so the limits and the shape rules apply
        // to the string that will actually be returned.
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized.Length > MaximumCharacters
            || !HasSafeUnicodeShape(normalized))
        {
            return false;
        }

        try
        {
            // With multi-byte characters the byte limit binds first: 200 characters that take two
            // bytes each in UTF-8 make 400 bytes, so the name is rejected even though it is under
            // the character limit.
            if (StrictUtf8.GetByteCount(normalized) > MaximumUtf8Bytes) return false;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }

        // Only ASCII A to Z are folded, so "Alice" gives display "Alice" and key "alice", while
        // non-ASCII capitals keep their case in the key.
        char[] identity = normalized.ToCharArray();
        for (int index = 0; index < identity.Length; index++)
        {
            if (identity[index] >= 'A' && identity[index] <= 'Z')
            {
                identity[index] = (char)(identity[index] + ('a' - 'A'));
            }
        }

        displayName = normalized;
        identityKey = new string(identity);
        // Wipes the temporary buffer once the key string has been built from it.
        Array.Clear(identity, 0, identity.Length);
        return true;
    }

    internal static bool Equals(string left, string right)
    {
        string leftKey;
        string rightKey;
        string ignoredDisplayName;
        // Both sides must pass TryNormalize. Names that differ only in ASCII case, such as "Bob"
        // and "BOB", share the key "bob" and compare equal.
        return TryNormalize(left, out ignoredDisplayName, out leftKey)
            && TryNormalize(right, out ignoredDisplayName, out rightKey)
            && StringComparer.Ordinal.Equals(leftKey, rightKey);
    }

    /// <summary>
    /// Confirms that a username is already the exact canonical display form.
    /// A spelling that is not already in normalization form C is rejected
    /// rather than silently replaced.
    /// </summary>
    internal static bool IsCanonicalDisplayName(string value)
    {
        string normalized;
        string ignoredIdentityKey;
        // A decomposed spelling, such as e followed by a combining acute accent, normalizes to one
        // precomposed character. The ordinal comparison with the input then fails, so the name is
        // rejected.
        return TryNormalize(value, out normalized, out ignoredIdentityKey)
            && StringComparer.Ordinal.Equals(normalized, value);
    }

    /// <summary>
    /// Admits only code points contained in `Unicode32AssignedRepertoire`;
    /// unpaired surrogates reject the identifier.
    /// </summary>
    private static bool HasPinnedUnicodeRepertoire(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            if (char.IsHighSurrogate(current))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }

                int codePoint = char.ConvertToUtf32(value, index);
                if (!Unicode32AssignedRepertoire.Contains(codePoint)) return false;
                // Skips the low half of a pair that was already checked as one code point.
                index++;
                continue;
            }

            if (char.IsLowSurrogate(current)) return false;
            if (!Unicode32AssignedRepertoire.Contains(current)) return false;
        }

        return true;
    }

    /// <summary>
    /// Rejects unpaired surrogates, code points outside the pinned repertoire,
    /// and line separator, paragraph separator, control, format, surrogate,
    /// private-use and unassigned code points.
    /// </summary>
    private static bool HasSafeUnicodeShape(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            if (char.IsHighSurrogate(current))
            {
                bool pairInvalid = index + 1 >= value.Length
                    || !char.IsLowSurrogate(value[index + 1]);
                if (pairInvalid)
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(current))
            {
                return false;
            }

            int codePoint = char.IsHighSurrogate(current)
                ? char.ConvertToUtf32(value, index)
                : current;
            if (!Unicode32AssignedRepertoire.Contains(codePoint)) return false;

            UnicodeCategory category;
            try
            {
                // This string-and-index overload reads a surrogate pair as one code point, so
                // supplementary characters are judged by their real category.
                category = CharUnicodeInfo.GetUnicodeCategory(value, index);
            }
            catch (ArgumentException)
            {
                return false;
            }

            bool rejectedCategory = category == UnicodeCategory.Control
                || category == UnicodeCategory.Format
                || category == UnicodeCategory.LineSeparator
                || category == UnicodeCategory.ParagraphSeparator
                || category == UnicodeCategory.PrivateUse
                || category == UnicodeCategory.OtherNotAssigned
                || category == UnicodeCategory.Surrogate;
            if (rejectedCategory) return false;

            // Steps past the low surrogate of a pair that was handled above as one code point.
            if (char.IsHighSurrogate(current)) index++;
        }

        return true;
    }

    private sealed class CanonicalUsernameComparer : IEqualityComparer<string>
    {
        public bool Equals(string left, string right)
        {
            // The same instance, including two nulls, is equal before any validation. Otherwise a
            // name that fails TryNormalize compares unequal to everything.
            if (object.ReferenceEquals(left, right)) return true;
            return UsernameIdentity.Equals(left, right);
        }

        public int GetHashCode(string value)
        {
            string normalized;
            string identityKey;
            if (!UsernameIdentity.TryNormalize(value, out normalized, out identityKey))
            {
                // All rejected names share hash 0. Equal valid names share a key and therefore an
                // ordinal hash, which keeps hashing consistent with Equals.
                return 0;
            }

            return StringComparer.Ordinal.GetHashCode(identityKey);
        }
    }
}
