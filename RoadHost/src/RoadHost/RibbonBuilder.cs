/*
 * Builds or refills a ribbon tab with four panels: axis commands, one button per sign category,
 * editor commands and export. Build reuses the tab it finds by ID, clears its panels and adds them
 * back in a fixed order, then makes the tab active. Each button gets its own RibbonCommandHandler
 * and carries its action in CommandParameter, either as a command name with a trailing space or as
 * a BROWSE:n string for a category. When no ribbon control is available, nothing is built.
 */
using Autodesk.Windows;
using AutocadPlugin.Infrastructure;
using AutocadPlugin.Catalog;

namespace RoadHost
{
    public static class RibbonBuilder
    {
        /// <summary>
        /// FindTab looks the tab up by this ID, so later calls refill the same tab instead of
        /// adding another.
        /// </summary>
        private const string TAB_ID = "ODD_ROAD_SIGNS_TAB";
        private const string TAB_TITLE = "Solredor";

        public static void Build()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            RibbonTab existingTab = ribbon.FindTab(TAB_ID);
            if (existingTab == null)
            {
                existingTab = new RibbonTab
                {
                    Id = TAB_ID,
                    Title = TAB_TITLE
                };
                ribbon.Tabs.Add(existingTab);
            }

            // Clearing first means a repeated Build replaces the four panels instead of appending
            // four more.
            existingTab.Panels.Clear();
            existingTab.Panels.Add(BuildAxisPanel());
            existingTab.Panels.Add(BuildSignsPanel());
            existingTab.Panels.Add(BuildEditorPanel());
            existingTab.Panels.Add(BuildExportPanel());

            // The tab is brought to the front on every call, not only when it is first created.
            existingTab.IsActive = true;
        }

        /// <summary>
        /// Four large axis buttons, each sending an RS_AXIS_* command through CreateButton.
        /// </summary>
        private static RibbonPanel BuildAxisPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Пикетаж" };
            
            source.Items.Add(CreateButton("Главная ось", "RS_AXIS_MAIN", RibbonCategoryIcons.GetAction("Главная.png")));
            source.Items.Add(CreateButton("Независимая ось", "RS_AXIS_ADDITIONAL", RibbonCategoryIcons.GetAction("вторичная.png")));
            source.Items.Add(CreateButton("Доп. ось", "RS_AXIS_SECONDARY", RibbonCategoryIcons.GetAction("Второстепенная.png")));
            source.Items.Add(CreateButton("Удаление/\nвыбор оси", "RS_AXIS_MANAGE", RibbonCategoryIcons.GetAction("Удаление.png")));

            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel BuildSignsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Знаки" };

            // Produces one button per catalog category, in catalog order. The Supports category is
            // skipped and gets no button.
            foreach (SignCategory category in SignCatalog.Categories)
            {
                if (category == SignCategory.Supports)
                    continue;

                string categoryTitle = SignCatalog.GetCategoryTitle(category);
                // The icon may be null; the button then has ShowImage off and shows only its text.
                System.Windows.Media.ImageSource icon = RibbonCategoryIcons.Get(category);
                RibbonButton item = new RibbonButton
                {
                    Text = categoryTitle,
                    ShowText = true,
                    ShowImage = icon != null,
                    LargeImage = icon,
                    Image = icon,
                    Size = RibbonItemSize.Large,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    CommandHandler = new RibbonCommandHandler(),
                    CommandParameter = $"BROWSE:{(int)category}"
                };

                source.Items.Add(item);
            }

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Settings and sign-editing commands, built through the same button factory.
        /// </summary>
        private static RibbonPanel BuildEditorPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Редактор" };

            source.Items.Add(CreateButton("Настройки", "RS_SIGN_SCALE", RibbonCategoryIcons.GetAction("Settings.png")));
            source.Items.Add(CreateButton("Редактировать знак", "RS_SIGN_EDIT", RibbonCategoryIcons.GetAction("Редактировать.png")));

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// A single button that sends the RS_EXPORT command.
        /// </summary>
        private static RibbonPanel BuildExportPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Ведомость" };

            source.Items.Add(CreateButton("Выгрузить ведомость", "RS_EXPORT", RibbonCategoryIcons.GetAction("Ведомость.png")));

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Shared factory for command buttons; ShowImage is turned off whenever the icon is null.
        /// The command gets a trailing space, so "RS_EXPORT" becomes "RS_EXPORT ". In AutoCAD
        /// command input, a space ends a command name the way Enter does.
        /// </summary>
        private static RibbonButton CreateButton(string text, string command, System.Windows.Media.ImageSource icon)
        {
            return new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = icon != null,
                LargeImage = icon,
                Image = icon,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new RibbonCommandHandler(),
                CommandParameter = command + " "
            };
        }
    }
}
