namespace SharedGUIResources.Tools
{
    public static class FormatConverter
    {
        /// <summary>
        /// Reads the last run of digits in value, e.g. 12 from "DIAG_12"; false when there is
        /// none.
        /// </summary>
        public static bool NumberFromStringWithJunk(string value, ref int number)
        {
            var end = value.Length;
            while (end > 0 && !char.IsDigit(value[end - 1])) end--;
            var start = end;
            while (start > 0 && char.IsDigit(value[start - 1])) start--;
            return start < end && int.TryParse(value.Substring(start, end - start), out number);
        }
    }
}
