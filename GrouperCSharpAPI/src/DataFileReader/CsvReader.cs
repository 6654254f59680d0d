/*
 * Reads a text file lazily, either as lines or as lists of fields, and splits each line with
 * SplitText using the three public settings as they stand when each line is split. It can skip a
 * number of leading lines or pick out lines at given indexes. The file is opened only when
 * enumeration starts, and closed when it ends or the enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GrouperCSharpAPI.DataFileReader
{
    public class CsvReader
    {
        public char FieldSeparatorCharacter = ',';
        public char QuoteCharacter = '"';
        public bool StripQuotes = true;

        public virtual IEnumerable<IList<string>> GetFileFields(string filePath, int skip = 0)
        {
            foreach (var line in GetFileLines(filePath, skip))
                yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
        }

        public virtual IEnumerable<IList<string>> GetFileFieldsAtIndex(string filePath, IEnumerable<int> sortedIndexes)
        {
            foreach (var line in GetFileLinesAtIndex(filePath, sortedIndexes))
                yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
        }

        public virtual IEnumerable<string> GetFileLines(string filePath, int skip = 0)
        {
            using (var sr = new StreamReader(filePath))
            {
                // If the file has fewer lines than skip, nothing is yielded.
                while (skip-- > 0)
                    if (sr.ReadLine() == null)
                        yield break;

                var line = sr.ReadLine();
                while (line != null)
                {
                    yield return line;
                    line = sr.ReadLine();
                }
            }
        }

        public virtual IEnumerable<string> GetFileLinesAtIndex(string filePath, IEnumerable<int> sortedIndex)
        {
            var position = 0;

            using (var sr = new StreamReader(filePath))
            {
                foreach (var index in sortedIndex)
                {
                    while (position < index)
                    {
                        if (sr.ReadLine() == null)
                            break;
                        position++;
                    }
                    yield return sr.ReadLine();
                    position++;
                }
            }
        }

        public virtual int GetFileLineCount(string filePath)
        {
            return File.ReadLines(filePath).Count();
        }

        /// <summary>
        /// A separator ends a field only when an even number of quote characters has been seen in
        /// that field, so separators inside quotes stay in the text. Example: a,"b,c",d gives a,
        /// then b,c, then d when quotes are stripped. An empty line gives one empty field.
        /// </summary>
        public static List<string> SplitText(string line, char fieldSeparatorCharacter = ',', char quoteCharacter = '"', bool stripQuotes = true)
        {
            var output = new List<string>();
            var curWord = new StringBuilder();
            var numQuotes = 0;
            foreach (var c in line)
            {
                if (c == fieldSeparatorCharacter && numQuotes % 2 == 0)
                {
                    output.Add(curWord.ToString());
                    curWord.Clear();
                    numQuotes = 0;
                }
                else if (c == quoteCharacter)
                {
                    if (!stripQuotes)
                        curWord.Append(c);
                    numQuotes++;
                }
                else
                    curWord.Append(c);
            }
            // The last field is added after the loop, so n unquoted separators give n+1 fields;
            // for example "a," gives a and an empty string.
            output.Add(curWord.ToString());
            return output;
        }
    }
}
