using System;
using System.Windows.Input;
using Autodesk.Windows;
using AutocadPlugin.Catalog;
using AutocadPlugin.Commands;

namespace RoadHost
{
    /// <summary>
    /// Runs a ribbon button's command: "BROWSE:&lt;n&gt;" opens the sign browser on category n, any other text is
    /// sent to the active document as it is.
    /// </summary>
    public sealed class RibbonCommandHandler : ICommand
    {
        private const string BrowsePrefix = "BROWSE:";

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            string command = parameter is RibbonCommandItem item ? item.CommandParameter as string : parameter as string;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(command)) return;

            if (command.StartsWith(BrowsePrefix, StringComparison.OrdinalIgnoreCase))
            {
                int category;
                if (!int.TryParse(command.Substring(BrowsePrefix.Length).Trim(), out category)) return;
                SignBrowserCommands.PendingCategory = (SignCategory)category;
                doc.SendStringToExecute("RS_SIGN_BROWSER_CAT ", true, false, true);
                return;
            }

            doc.SendStringToExecute(command, true, false, true);
        }
    }
}
