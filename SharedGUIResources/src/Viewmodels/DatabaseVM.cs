namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One algorithm of one plugin, as offered in the database pickers.
    /// </summary>
    public class DatabaseVM
    {
        public string Plugin { get; set; }

        public string Algorithm { get; set; }

        /// <summary>The plugin's version, used to get it and to group with it.</summary>
        public int VersionMjr { get; set; }

        public int VersionMnr { get; set; }

        /// <summary>The plugin name and the algorithm's description, e.g. "DEMO Demonstration spell grouping".</summary>
        public string FullDescription { get; set; }

        public override string ToString()
        {
            return FullDescription;
        }
    }
}
