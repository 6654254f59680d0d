namespace SharedGUIResources.Viewmodels.Pagination
{
    /// <summary>
    /// A move through the pages of a paged list; UpdateLinesPerPage applies a changed page size.
    /// </summary>
    public enum PageNavigationOperation
    {
        First,
        Back,
        Next,
        Last,
        UpdateLinesPerPage
    }
}
