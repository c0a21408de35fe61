using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using AutocadPlugin.Domain;
using AutocadPlugin.Support;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>The signs RS_EXPORT schedules.</summary>
    public static class SignScheduleJsonSyncService
    {
        /// <summary>The master signs of the drawing in schedule order, as SignReader reads them.</summary>
        public static List<SignData> LoadCalculatedMastersForExport(Document doc)
        {
            return SignReader.ReadMasterSigns(doc);
        }
    }
}
