using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GrouperCSharpAPI.DataFileReader
{
    /// <summary>
    /// Reads a file of BlowFish ECB encrypted bytes using the given key as ASCII bytes, splitting
    /// the decrypted bytes into lines.
    /// </summary>
    public class EncryptedCsvReader : CsvReader
    {
        private const int CSV_BUFF_SIZE = 4096;

        private readonly BlowFishCS.BlowFish _blowFish;

        public EncryptedCsvReader(string key)
        {
            _blowFish =
                new BlowFishCS.BlowFish(System.Text.Encoding.ASCII.GetBytes(key))
                {
                    NonStandard = true
                };
        }

        /// <summary>
        /// Lines split on '\n' alone, and each decrypted byte becomes one char. The first skip lines
        /// are left out.
        /// </summary>
        public override IEnumerable<string> GetFileLines(string filePath, int skip = 0)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var buff = new byte[CSV_BUFF_SIZE];
                var currentLine = new StringBuilder(512);

                int readbytes;
                while ((readbytes = fs.Read(buff, 0, CSV_BUFF_SIZE)) > 0)
                {
                    buff = _blowFish.Decrypt_ECB(buff);

                    for (var i = 0; i < readbytes; i++)
                    {
                        if (buff[i] != '\n')
                        {
                            currentLine.Append((char)buff[i]);
                        }
                        else
                        {
                            if (skip > 0)
                                skip--;
                            else
                                yield return currentLine.ToString();
                            currentLine.Clear();
                        }
                    }
                }

                // The final line is yielded even when empty, so a file ending in '\n' gives a
                // trailing empty string. Skipping past the end yields nothing.
                if (skip <= 0)
                    yield return currentLine.ToString();
            }
        }
    }
}
