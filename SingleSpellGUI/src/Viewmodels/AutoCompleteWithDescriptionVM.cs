namespace SingleSpellGUI.Viewmodels
{
    /// <summary>An autocomplete suggestion and its code description.</summary>
    public class AutoCompleteWithDescriptionVM
    {
        public string Item { get; set; }
        public string Description { get; set; }
    }
}
