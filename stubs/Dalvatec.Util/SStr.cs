// Stand-in for the maker's Dalvatec.Util string library, which no registry serves: only the
// members that the Orion library and OrionConnector call, written from their callers.
using System;
using System.Collections.Generic;

namespace Dalvatec.Util
{
    /// <summary>
    /// A text split into fields; a field out of range reads as "".
    /// </summary>
    public class SStr
    {
        /// <summary>Letters (Cyrillic too) and digits.</summary>
        public static readonly Predicate<char> group_A9 = char.IsLetterOrDigit;
        /// <summary>Every character but control characters (tab, CR, LF, NUL...).</summary>
        public static readonly Predicate<char> group_All = c => !char.IsControl(c);

        private readonly List<string> fields;

        private SStr(List<string> _fields)
        {
            fields = _fields;
        }

        /// <summary>Splits at every separator, empty fields kept.</summary>
        public static SStr GetFields(string text, char separator)
        {
            return new SStr(new List<string>((text ?? "").Split(separator)));
        }

        /// <summary>The maximal runs of characters that belong to the group.</summary>
        public static SStr GetFields(string text, Predicate<char> group)
        {
            List<string> list = new List<string>();
            int start = -1;
            text = text ?? "";
            for (int i = 0; i <= text.Length; i++)
            {
                bool inGroup = i < text.Length && group(text[i]);
                if (inGroup && start < 0) start = i;
                if (!inGroup && start >= 0)
                {
                    list.Add(text.Substring(start, i - start));
                    start = -1;
                }
            }
            return new SStr(list);
        }

        public int Count
        {
            get { return fields.Count; }
        }

        public int Length
        {
            get { return fields.Count; }
        }

        public string this[int i]
        {
            get { return GetField(i); }
        }

        public string GetField(int i)
        {
            return i >= 0 && i < fields.Count ? fields[i] : "";
        }

        public string GetFieldTrim(int i, char c)
        {
            return GetField(i).Trim(c);
        }

        /// <summary>Fields first .. end-1 joined by separator, end clipped to the count.</summary>
        public string JoinFields(int first, int end, string separator)
        {
            end = Math.Min(end, fields.Count);
            return first < end ? string.Join(separator, fields.GetRange(first, end - first)) : "";
        }

        /// <summary>A whole decimal number: digits only, at least one.</summary>
        public static bool TestInt(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>The value of a whole decimal number, 0 when the text is not one.</summary>
        public static int StrToInt(string text)
        {
            int value;
            return TestInt(text) && int.TryParse(text, out value) ? value : 0;
        }

        /// <summary>Writes text at pos padded on the right, or cut, to width; the line keeps its length.</summary>
        public static void ReplaceLeftAlign(ref string line, string text, int pos, int width)
        {
            Replace(ref line, (text ?? "").PadRight(width), pos, width);
        }

        /// <summary>Writes text at pos padded on the left, or cut, to width; the line keeps its length.</summary>
        public static void ReplaceRightAlign(ref string line, string text, int pos, int width)
        {
            Replace(ref line, (text ?? "").PadLeft(width), pos, width);
        }

        private static void Replace(ref string line, string text, int pos, int width)
        {
            width = Math.Min(width, line.Length - pos);
            if (pos < 0 || width <= 0) return;
            line = line.Substring(0, pos) + text.Substring(0, width) + line.Substring(pos + width);
        }
    }
}
