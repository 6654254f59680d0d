using System;
using System.Windows.Controls;

namespace ViewerGUI
{
    /// <summary>
    /// A column header: the field name or column number, with AltLine (the file's own header
    /// value) on a second line when it is not blank.
    /// </summary>
    public class ViewerMultiLineHeader : TextBlock
    {
        private readonly string _line;
        private string _altLine;

        public ViewerMultiLineHeader(string line, string altLine)
        {
            _line = line;
            AltLine = altLine;
        }

        public string AltLine
        {
            get { return _altLine; }
            set
            {
                _altLine = value;
                Text = string.IsNullOrEmpty(value) ? _line : _line + Environment.NewLine + value;
            }
        }
    }
}
