namespace AutocadPlugin.Catalog
{
    /// <summary>
    /// Sign groups. The names are the captions (see SignCatalog.GetCategoryTitle); the ribbon passes the int value
    /// in "BROWSE:{n}". Supports is a ribbon group with no catalog entries.
    /// </summary>
    public enum SignCategory
    {
        Предупреждающие = 0,
        Приоритета = 1,
        Запрещающие = 2,
        Предписывающие = 3,
        ИнформационноУказательные = 4,
        Сервиса = 5,
        Таблички = 6,
        Supports = 7
    }
}
