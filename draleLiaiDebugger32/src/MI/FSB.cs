/*
 * Holds a string with a read cursor so a parser can consume text from the front. Every index a
 * caller passes is relative to pos, and dropping leading characters only moves pos instead of
 * building a new string. Deletions elsewhere replace buf with the string String.Remove returns.
 * The copy constructor starts a second reader at the same text and position and flags it as
 * shared.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class FSB
    {
        private string buf;
        private int pos;
        private bool shared;

        public FSB(string buf)
        {
            this.buf = buf;
            this.pos = 0;
            this.shared = false;
        }

        public FSB(FSB fbuf)
        {
            this.pos = fbuf.pos;
            buf = fbuf.buf;
            shared = true;
        }

        /// <summary>
        /// Returns the characters left after the cursor. It is clamped at 0 because DeleteCharAt(0)
        /// or Delete(0, n) can move pos past the end: buf "ab" with pos 3 gives 0.
        /// </summary>
        public int Length()
        {
            int n = buf.Length - pos;
            if (n < 0) return 0;
            return n;
        }

        public char CharAt(int index)
        {
            return buf[index + pos];
        }

        private void Clone()
        {
            if (shared)
            {
                buf = (string)buf.Clone();
                shared = false;
            }
        }

        public FSB DeleteCharAt(int index)
        {
            if (index == 0)
            {
                pos++;
            }
            else
            {
                Clone();
                buf = buf.Remove(pos + index, 1);
            }
            return this;
        }

        public FSB Delete(int start, int end)
        {
            if (start == 0)
            {
                pos += end - start;
            }
            else
            {
                Clone();
                buf = buf.Remove(start + pos, end - start + 1);
            }
            return this;
        }

        public void SetLength(int length)
        {
            if (length == 0)
            {
                pos = buf.Length;
            }
            else
            {
                // not fully supported
            }
        }

        /// <summary>
        /// end is inclusive, so with pos 2, SubString(0, 2) returns three characters starting at
        /// buf[2].
        /// </summary>
        public String SubString(int start, int end)
        {
            return buf.Substring(start + pos, end - start + 1);
        }

        public String toString()
        {
            return buf.Substring(pos);
        }

        /// <summary>
        /// Searches from the cursor and returns the offset relative to it. For buf "a=b" with pos
        /// 1, IndexOf('=') returns 0; it returns -1 when c is absent.
        /// </summary>
        public int IndexOf(char c)
        {
            for (int i = buf.Length, p = pos; p < i; p++)
            {
                if (buf[p] == c)
                {
                    return p - pos;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false at once when fewer characters remain than s holds. An empty s always
        /// matches.
        /// </summary>
        public bool StartsWith(string s)
        {
            int n = Math.Min(s.Length, Length());
            if (n < s.Length)
            {
                return false;
            }
            for (int i = 0; i < n; i++)
            {
                if (s[i] != buf[pos + i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
