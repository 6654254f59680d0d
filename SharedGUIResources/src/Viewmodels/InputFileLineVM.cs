namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One record of an input file, split into its columns.
    /// </summary>
    public class InputFileLineVM
    {
        public string[] Columns { get; set; }
    }
}
