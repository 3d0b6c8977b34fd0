using System.Text;

namespace AlvaRel.Core.Algorithms;

/// <summary>
/// Sift4 string distance: a fast approximation of the edit distance that counts the longest
/// common run of characters within maxOffset of each other, plus transpositions.
/// </summary>
public static class Sift4
{
    /// <summary>
    /// Lower-cases the name, drops punctuation and symbols, and collapses runs of white space to
    /// one space, e.g. "Foo-Bar  (x64)!" becomes "foobar x64".
    /// </summary>
    public static string NormalizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        var sb = new StringBuilder(name.Length);
        bool pendingSpace = false;
        foreach (char c in name)
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = sb.Length > 0;
            }
            else if (char.IsLetterOrDigit(c))
            {
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// 1 minus the distance divided by the longer length: 1 for equal strings, 0 when nothing is
    /// shared. Two empty strings count as equal.
    /// </summary>
    public static double GetSimilarityNormalized(string a, string b, int maxOffset)
    {
        a ??= string.Empty;
        b ??= string.Empty;
        int maxLen = Math.Max(a.Length, b.Length);
        if (maxLen == 0) return 1.0;
        double similarity = 1.0 - (double)GetDistance(a, b, maxOffset) / maxLen;
        return Math.Clamp(similarity, 0.0, 1.0);
    }

    private static int GetDistance(string s1, string s2, int maxOffset)
    {
        if (string.IsNullOrEmpty(s1)) return s2?.Length ?? 0;
        if (string.IsNullOrEmpty(s2)) return s1.Length;

        int l1 = s1.Length, l2 = s2.Length;
        int c1 = 0, c2 = 0, lcss = 0, localCs = 0, trans = 0;
        // Matches seen so far, used to tell transpositions from plain offsets.
        var offsets = new List<(int C1, int C2, bool Trans)>();

        while (c1 < l1 && c2 < l2)
        {
            if (s1[c1] == s2[c2])
            {
                localCs++;
                bool isTrans = false;
                int i = 0;
                while (i < offsets.Count)
                {
                    var ofs = offsets[i];
                    if (c1 <= ofs.C1 || c2 <= ofs.C2)
                    {
                        isTrans = Math.Abs(c2 - c1) >= Math.Abs(ofs.C2 - ofs.C1);
                        if (isTrans)
                        {
                            trans++;
                        }
                        else if (!ofs.Trans)
                        {
                            offsets[i] = (ofs.C1, ofs.C2, true);
                            trans++;
                        }
                        break;
                    }
                    // Matches that both cursors have passed can no longer pair up and are dropped.
                    if (c1 > ofs.C2 && c2 > ofs.C1) offsets.RemoveAt(i);
                    else i++;
                }
                offsets.Add((c1, c2, isTrans));
            }
            else
            {
                lcss += localCs;
                localCs = 0;
                if (c1 != c2) c1 = c2 = Math.Min(c1, c2);
                // Looks ahead up to maxOffset characters in either string for the next match.
                for (int i = 0; i < maxOffset && (c1 + i < l1 || c2 + i < l2); i++)
                {
                    if (c1 + i < l1 && s1[c1 + i] == s2[c2])
                    {
                        c1 += i - 1;
                        c2--;
                        break;
                    }
                    if (c2 + i < l2 && s1[c1] == s2[c2 + i])
                    {
                        c1--;
                        c2 += i - 1;
                        break;
                    }
                }
            }

            c1++;
            c2++;
            // When one string runs out, the cursors meet again so the rest of the longer one is
            // still compared.
            if (c1 >= l1 || c2 >= l2)
            {
                lcss += localCs;
                localCs = 0;
                c1 = c2 = Math.Min(c1, c2);
            }
        }
        lcss += localCs;
        return Math.Max(l1, l2) - lcss + trans;
    }
}
