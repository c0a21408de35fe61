namespace AutocadPlugin.Domain
{
    /// <summary>Where a sign's code label stands relative to the sign.</summary>
    public enum SignCodeLabelPlacement
    {
        BelowRight = 0,
        BelowLeft = 1,
        BelowCenter = 2,
        AboveCenter = 3
    }
}
