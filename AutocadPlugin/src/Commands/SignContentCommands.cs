/*
 * Two commands run a sign content audit or migration on the active drawing and print the resulting
 * report through one shared formatter. Neither command checks the license. Any exception is caught
 * and reported as a single failure line naming the operation that did not complete.
 */
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Services.Cad;

namespace AutocadPlugin.Commands
{
    public sealed class SignContentCommands
    {
        [CommandMethod("RS_SIGN_CONTENT_AUDIT")]
        public void Audit()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // The audit only prints the report.
                Write(doc.Editor, "Проверка", SignContentMigrationService.Audit(doc.Database));
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage("\n[SolreDor] Проверка не выполнена: " + ex.Message);
            }
        }

        [CommandMethod("RS_SIGN_CONTENT_MIGRATE")]
        public void Migrate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // The migration uses the same report format as the audit, so migrated and failed
                // counts can also appear.
                Write(doc.Editor, "Подготовка", SignContentMigrationService.Migrate(doc.Database));
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage("\n[SolreDor] Подготовка не выполнена: " + ex.Message);
            }
        }

        private static void Write(
            Autodesk.AutoCAD.EditorInput.Editor editor,
            string operation,
            SignContentAuditReport report)
        {
            // Summary line with counts of signs, groups, groups without history, identity
            // conflicts and shared editable definitions.
            editor.WriteMessage(
                "\n[SolreDor] " + operation +
                ": знаков " + report.SignCount +
                ", стоек " + report.GroupCount +
                ", без истории " + report.GroupsWithoutHistory +
                ", конфликтов идентификаторов " + report.DuplicateIdentityGroups +
                ", общих редактируемых блоков " + report.SharedEditableDefinitions + ".");
            // The second line appears only when at least one group was migrated or failed.
            if (report.MigratedGroups > 0 || report.FailedGroups > 0)
                editor.WriteMessage(
                    "\n[SolreDor] Подготовлено стоек: " + report.MigratedGroups +
                    ", ошибок: " + report.FailedGroups + ".");
            // Each error string from the report is printed on its own line after the counts.
            foreach (var error in report.Errors)
                editor.WriteMessage("\n[SolreDor] " + error);
        }
    }
}
