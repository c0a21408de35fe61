/*
 * Keeps a drawing's sign settings and stores them in the drawing as one Xrecord of name/value
 * pairs, built by reflection over the public properties of ProjectSettings. Save writes a pair for
 * every property. Load starts from the property defaults and overwrites only the properties whose
 * names it finds, so a missing or partial record falls back to the defaults. The Normalize methods
 * replace unusable numbers with the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>A drawing's sign settings: scale, label text height and which labels are shown.</summary>
    public class ProjectSettings
    {
        /// <summary>
        /// These initial values are what a drawing gets when its record lacks a key, because Load
        /// applies stored values over a fresh instance.
        /// </summary>
        public double SignScale { get; set; } = ProjectSettingsService.DefaultSignScale;
        public double SignTextHeight { get; set; } = ProjectSettingsService.DefaultSignTextHeight;
        public bool ShowSignCodes { get; set; } = true;
        public bool ShowPicketage { get; set; } = true;
        public bool ShowAxisDistance { get; set; } = true;
        public bool ShowPicketDistance { get; set; } = true;
        public bool PerpendicularLeader { get; set; }
    }

    /// <summary>
    /// Keeps ProjectSettings in the drawing's named-objects dictionary, Xrecord SOLREDOR_PROJECT_SETTINGS, as
    /// pairs (Text key, value) named as the properties. A drawing without it has the defaults.
    /// </summary>
    public static class ProjectSettingsService
    {
        public const double DefaultSignScale = 0.5;
        public const double DefaultSignTextHeight = 2.5;
        private const string RecordKey = "SOLREDOR_PROJECT_SETTINGS";

        public static double NormalizeSignScale(double scale)
        {
            // Values that are not finite or not positive fall back to the default: for example 0,
            // -1 or NaN give 0.5, while 0.75 is kept.
            return double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0 ? DefaultSignScale : scale;
        }

        public static double NormalizeSignTextHeight(double height)
        {
            return double.IsNaN(height) || double.IsInfinity(height) || height <= 0 ? DefaultSignTextHeight : height;
        }

        public static ProjectSettings Load(Document doc)
        {
            // With no document there is nothing to read, so the defaults are returned without a
            // transaction.
            if (doc == null) return new ProjectSettings();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ProjectSettings settings = Load(doc.Database, tr);
                tr.Commit();
                return settings;
            }
        }

        public static ProjectSettings Load(Database db, Transaction tr)
        {
            var settings = new ProjectSettings();
            // A missing record becomes an empty array, so the loop below never runs and every
            // default stays.
            TypedValue[] values = XrecordStore.Read(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead), RecordKey) ?? new TypedValue[0];
            // Values are read in key/value pairs, and a trailing unpaired value is ignored.
            for (int i = 0; i + 1 < values.Length; i += 2)
            {
                // A non-string key becomes "", and GetProperty returns null for it as it does for
                // unknown names, so that pair is skipped. The name match is case-sensitive.
                var property = typeof(ProjectSettings).GetProperty(values[i].Value as string ?? "");
                if (property == null) continue;
                object value = values[i + 1].Value;
                // Bools come back from the stored 0/1 Int32, so ("ShowPicketage", 0) gives false.
                // Every other property is read as a double.
                property.SetValue(settings, property.PropertyType == typeof(bool)
                    ? (object)(Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0)
                    : Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            return settings;
        }

        public static void Save(Database db, Transaction tr, ProjectSettings settings)
        {
            var values = new List<TypedValue>();
            // The unboxing cast (double)value below requires every property that is not a bool to
            // be a double.
            foreach (var property in typeof(ProjectSettings).GetProperties())
            {
                object value = property.GetValue(settings);
                values.Add(new TypedValue((int)DxfCode.Text, property.Name));
                values.Add(value is bool b ? new TypedValue((int)DxfCode.Int32, b ? 1 : 0) : new TypedValue((int)DxfCode.Real, (double)value));
            }
            // The dictionary is opened for write in the caller's transaction, and the change lasts
            // only if the caller commits.
            XrecordStore.Write(tr, (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite), RecordKey, values.ToArray());
        }
    }
}
