using System;
using System.Collections.Generic;
using System.Collections;

namespace Common
{
    public class NumericComparer : IComparer
    {
        public NumericComparer()
        {
        }

        public int Compare(object x, object y)
        {
            if ((x is string) && (y is string))
            {
                return StringLogicalComparer.Compare((string)x, (string)y);
            }

            // Unknown... doesn't sort if strings are not provided
            return -1;
        }
    }

    /// <summary>
    /// String comparer for logical (human) string order.
    /// </summary>
    public class StringLogicalComparer
    {
        public static int Compare(string s1, string s2)
        {
            if ((s1 == null) && (s2 == null)) return 0;
            else if (s1 == null) return -1;
            else if (s2 == null) return 1;

            if ((s1.Equals(string.Empty)) && (s2.Equals(string.Empty))) return 0;
            else if (s1.Equals(string.Empty)) return -1;
            else if (s2.Equals(string.Empty)) return 1;

            // A string starting with a letter or digit sorts after one starting with anything
            // else, so "_a" < "a".
            bool sns1 = Char.IsLetterOrDigit(s1, 0);
            bool sns2 = Char.IsLetterOrDigit(s2, 0);
            if ((sns1) && (!sns2)) return 1;
            else if ((!sns1) & (sns2)) return -1;

            int i1 = 0;
            int i2 = 0;
            int result = 0;

            do
            {
                // i1 and i2 move together, except that a digit run moves each to the end of its
                // own run. Different leading-zero counts can leave them unequal.
                bool cn1 = Char.IsDigit(s1, i1);
                bool cn2 = Char.IsDigit(s2, i2);

                if ((!cn1) && (!cn2))
                {
                    // None are numeric
                    bool cl1 = Char.IsLetter(s1, i1);
                    bool cl2 = Char.IsLetter(s2, i2);

                    // compares the _characters as normal
                    if ((cl1 && cl2) || (!cl1 && !cl2)) // For sorting most unicode characters properly (e.g. accented characters) and (cl1 && cl2)
                    {
                        // Uses lowercase for more uniform sorting such as Abc, abc, bbc, Bbc instread of Abc, Bbc, abc, bbc
                        if (cl1 & cl2)
                        {
                            result = Char.ToLower(s1[i1]).CompareTo(Char.ToLower(s2[i2]));
                        }
                        else
                        {
                            result = s1[i1].CompareTo(s2[i2]);
                        }
                        if (result != 0) return result;
                    }
                    else if ((!cl1) & (cl2)) return -1;
                    else if ((cl1 && !cl2)) return 1;
                }
                else if (cn1 & cn2)
                {
                    // both are numeric now
                    result = CompareNum(s1, ref i1, s2, ref i2);
                    if (result != 0) return result;
                }
                else if (cn1)
                {
                    return -1;
                }
                else if (cn2)
                {
                    return 1;
                }

                // After a number, CompareNum left the index on its last digit, so this step moves
                // past it.
                i1++; i2++;

                // If one string runs out first, it is a prefix of the other and sorts first: "ab"
                // < "abc".
                if ((i1 >= s1.Length) && (i2 >= s2.Length))
                {
                    return 0;
                }
                else if (i1 >= s1.Length)
                {
                    return -1;
                }
            } while (i2 < s2.Length);

            // Reached only when s2 has ended and s1 still has characters left.
            return 1;
        }

        /// <summary>
        /// Compares two digit runs by value, ignoring leading zeros: a longer significant part is
        /// larger (9 &lt; 10), then digits are compared one by one, and on a tie the run with more
        /// leading zeros sorts first ("007" &lt; "07"). Leaves i1 and i2 on the last digit of each
        /// run.
        /// </summary>
        private static int CompareNum(string s1, ref int i1, string s2, ref int i2)
        {
            int nzStart1 = i1, nzStart2 = i2;
            int end1 = i1, end2 = i2;

            ScanNumEnd(s1, i1, ref end1, ref nzStart1);
            ScanNumEnd(s2, i2, ref end2, ref nzStart2);
            int start1 = i1;
            i1 = end1 - 1;
            int start2 = i2;
            i2 = end2 - 1;

            int nzLength1 = end1 - nzStart1;
            int nzLength2 = end2 - nzStart2;
            
            // Always returns smaller number if nzLength is smaller; that insures 9 < 10 rather than 9 < 02
            if (nzLength1 < nzLength2) return -1;
            if (nzLength1 > nzLength2) return 1;
            int result;
            // Keeps same number when both nzLength are same; compares upper character region or lower character region of the number at a time
            for (int c1 = nzStart1, c2 = nzStart2; c1 <= i1; c1++, c2++)
            {
                result = s1[c1].CompareTo(s2[c2]);
                if (result != 0) return result;
            }
            // From now on we know that nz1 == nz2
            int length1 = end1 - start1;
            int length2 = end2 - start2;
            // With equal values, the one with more leading zeros sorts first
            if (length1 == length2) return 0;
            if (length1 > length2) return -1;
            return 1;
        }


        // Primary differnece here is to do with __leading__ zero counting  like [0xyz, 00xyz, 000xyz]
        private static void ScanNumEnd(string s, int start, ref int end, ref int nzStart)
        {
            nzStart = start;
            end = start;
            bool countZeros = true;
            while (Char.IsDigit(s, end))
            {
                if (countZeros && s[end].Equals('0'))
                {
                    nzStart++;
                }
                else
                {
                    countZeros = false;
                }
                end++;
                // Char.IsDigit throws on an index past the end, so stop here.
                if (end >= s.Length) break;
            }
        }
    }
}
