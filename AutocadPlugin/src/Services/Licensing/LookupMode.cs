namespace AutocadPlugin.Services.Licensing
{
    /// <summary>The licence state of this process: Exact not checked yet, Fuzzy allowed, Prefix blocked.</summary>
    internal enum LookupMode
    {
        Exact,
        Fuzzy,
        Prefix
    }
}
