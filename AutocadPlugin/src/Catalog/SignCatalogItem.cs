/*
 * Holds one catalog entry of a sign and builds the text shown for it in a list.
 */
namespace AutocadPlugin.Catalog
{
    public class SignCatalogItem
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public SignCategory Category { get; set; }
        public bool HideCodeInList { get; set; }
        public string ListCode { get; set; }

        public string DisplayText
        {
            get
            {
                if (HideCodeInList)
                    return Title ?? "";
                // ListCode replaces Code only when it has text: Code "5.16", blank ListCode and
                // Title "Stop" give "5.16 - Stop".
                return ((string.IsNullOrWhiteSpace(ListCode) ? Code : ListCode) ?? "") + " - " + (Title ?? "");
            }
        }
    }
}
