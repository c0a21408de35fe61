namespace AutocadPlugin.Export.Vedomost
{
    /// <summary>Side of the road a sign stands on; an unset side counts as left.</summary>
    public enum SignSide
    {
        Left = 0,
        Right = 1
    }
}
