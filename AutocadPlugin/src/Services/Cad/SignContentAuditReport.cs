/*
 * Holds counters for an audit of sign content groups, along with a list of error messages that
 * each new instance starts empty and callers add to.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;
using System.Collections.Generic;

namespace AutocadPlugin.Services.Cad
{
    public sealed class SignContentAuditReport
    {
        public int SignCount;
        public int GroupCount;
        public int GroupsWithoutHistory;
        public int DuplicateIdentityGroups;
        public int SharedEditableDefinitions;
        public int MigratedGroups;
        public int FailedGroups;
        public readonly List<string> Errors = new List<string>();
    }
}
