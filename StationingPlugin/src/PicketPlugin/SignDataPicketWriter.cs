using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Cad;
using StationingPlugin;

namespace PicketPlugin
{
    /// <summary>
    /// Writes the picket, side and axis binding of a sign into its sign data record (extension dictionary
    /// ODD_SIGN_DATA, Xrecord DATA: code-1 key then a typed value, keys named as AutocadPlugin's SignData
    /// fields, slave groups after the first "Slave" key). Only the picket, side and binding keys are touched;
    /// every other key stays as it is. The picket text also goes into the block's PK attribute when it has one.
    /// </summary>
    public static class SignDataPicketWriter
    {
        const string DictionaryKey = "ODD_SIGN_DATA";
        const string RecordKey = "DATA";
        const string SlaveKey = "Slave";
        const string ZeroPicketText = "ПК0+00";
        const string UnassignedText = "ось не задана";

        public static string FormatAxisDistance(double meters)
        {
            // For example, -12.34 becomes "12,3 м от оси" (ru-RU uses a decimal comma), and 5.0
            // becomes "5 м от оси" because "0.#" drops a zero fraction.
            return Math.Round(Math.Abs(meters), 1).ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")) + " м от оси";
        }

        public static bool TryWritePicket(BlockReference br, Transaction tr, double station, string picketText, string side, string note, out string err)
        {
            var values = new Dictionary<string, object>
            {
                ["PicketValue"] = station, ["PicketText"] = picketText ?? "", ["PicketNote"] = note ?? "", ["PicketNoteAuto"] = 1
            };
            // Range mode passes no side: the side already stored stays.
            if (!string.IsNullOrEmpty(side)) values["Side"] = side;
            // A null picketText stores "" in the record but leaves the PK attribute unchanged,
            // since only non-null attribute text is written.
            return TryUpdate(br, tr, values, picketText, out err);
        }

        public static bool TryWriteSecondaryPicket(BlockReference br, Transaction tr, double pkStation, string pkDisplay, string side,
            string distDisplay, string axisHandle, string axisName, string axisUid, out string err)
        {
            var values = new Dictionary<string, object>
            {
                ["PicketValue"] = pkStation, ["PicketText"] = pkDisplay ?? "", ["PicketNote"] = distDisplay ?? "", ["PicketNoteAuto"] = 1,
                ["Side"] = side ?? "", ["AxisHandle"] = axisHandle ?? "", ["AxisName"] = axisName ?? "", ["AxisUid"] = axisUid ?? "",
                ["AxisKind"] = AxisStorage.KindSecondary
            };
            // As with TryWritePicket, a null pkDisplay leaves the PK attribute as it was.
            return TryUpdate(br, tr, values, pkDisplay, out err);
        }

        /// <summary>The sign's axis cannot station it (its master axis is missing): with <paramref name="unassigned"/>
        /// the picket reads "ось не задана" (as AutocadPlugin shows that state), else it is zeroed. The auto note is
        /// cleared and the binding kept.</summary>
        public static bool TryWriteAxisUnassigned(BlockReference br, Transaction tr, bool unassigned, out string err)
        {
            var values = ZeroPicket();
            if (unassigned) values["PicketText"] = UnassignedText;
            // The attribute text matches whichever picket text was just chosen.
            return TryUpdate(br, tr, values, (string)values["PicketText"], out err);
        }

        public static bool TryReadAxisBinding(BlockReference br, Transaction tr, out string axisHandle, out string axisName, out string axisUid, out string axisKind)
        {
            // On failure all outputs stay "", and a missing key also reads as "".
            axisHandle = axisName = axisUid = axisKind = "";
            List<TypedValue> data;
            if (!TryReadRecord(br, tr, out data)) return false;
            axisHandle = Read(data, "AxisHandle");
            axisName = Read(data, "AxisName");
            axisUid = Read(data, "AxisUid");
            axisKind = Read(data, "AxisKind");
            return true;
        }

        public static bool TrySetAxisBindingAndZero(BlockReference br, Transaction tr, string axisHandle, string axisName, string axisUid, string axisKind, out string err)
        {
            var values = ZeroPicket();
            values["AxisHandle"] = axisHandle ?? "";
            values["AxisName"] = axisName ?? "";
            values["AxisUid"] = axisUid ?? "";
            values["AxisKind"] = axisKind ?? "";
            return TryUpdate(br, tr, values, ZeroPicketText, out err);
        }

        /// <summary>Signs on a main axis keep no axis handle or name.</summary>
        public static bool TrySwitchToMainAndClearAuto(BlockReference br, Transaction tr, out string err)
        {
            var values = new Dictionary<string, object>
            {
                ["AxisHandle"] = "", ["AxisName"] = "", ["AxisKind"] = AxisStorage.KindMain, ["PicketNote"] = "", ["PicketNoteAuto"] = 0
            };
            // Null attribute text leaves the PK attribute unchanged. PicketValue and PicketText
            // are also left as stored.
            return TryUpdate(br, tr, values, null, out err);
        }

        public static bool TryZeroPicketAndClearAutoPreserveAxis(BlockReference br, Transaction tr, out string err)
        {
            return TryUpdate(br, tr, ZeroPicket(), ZeroPicketText, out err);
        }

        static Dictionary<string, object> ZeroPicket()
        {
            // The literal 0.0 keeps PicketValue a double, so it is written with the Real code. An
            // int 0 would be written as Int32, which readers expecting double would not match.
            return new Dictionary<string, object> { ["PicketValue"] = 0.0, ["PicketText"] = ZeroPicketText, ["PicketNote"] = "", ["PicketNoteAuto"] = 0 };
        }

        static string Read(List<TypedValue> data, string key)
        {
            // A trailing unpaired item is ignored. The scan stops at the first Slave key, so
            // same-named keys in slave groups are never read.
            for (int i = 0; i + 1 < data.Count; i += 2)
            {
                string k = data[i].Value as string;
                if (k == SlaveKey) break;
                // Invariant culture, so a stored 12.5 reads back as "12.5".
                if (k == key) return Convert.ToString(data[i + 1].Value, CultureInfo.InvariantCulture) ?? "";
            }
            return "";
        }

        /// <summary>
        /// The whole sign data record of a block (also of one being erased), as AutocadPlugin's SignDataService
        /// reads it too; false when the block has none.
        /// </summary>
        public static bool TryReadRecord(BlockReference br, Transaction tr, out List<TypedValue> data)
        {
            data = null;
            if (br == null || br.ExtensionDictionary.IsNull) return false;
            var ext = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead, true);
            if (!ext.Contains(DictionaryKey)) return false;
            var dict = (DBDictionary)tr.GetObject(ext.GetAt(DictionaryKey), OpenMode.ForRead, true);
            if (!dict.Contains(RecordKey)) return false;
            var xr = (Xrecord)tr.GetObject(dict.GetAt(RecordKey), OpenMode.ForRead, true);
            // A record with null Data yields an empty list and still returns true.
            data = new List<TypedValue>(xr.Data?.AsArray() ?? new TypedValue[0]);
            return true;
        }

        static bool TryUpdate(BlockReference br, Transaction tr, Dictionary<string, object> values, string attributeText, out string err)
        {
            err = null;
            try
            {
                if (br == null) { err = "Выбранный объект не BlockReference."; return false; }
                List<TypedValue> data;
                // With no record yet, the update starts from an empty list, and WriteRecord
                // creates the dictionaries.
                if (!TryReadRecord(br, tr, out data)) data = new List<TypedValue>();
                int masterEnd = 0;
                while (masterEnd + 1 < data.Count && (data[masterEnd].Value as string) != SlaveKey) masterEnd += 2;
                foreach (var pair in values)
                {
                    // Any value that is not a double or an int is cast to string. Another type
                    // throws, and the exception is reported through err.
                    TypedValue value = pair.Value is double d ? XRecordHelpers.CreateRealValue(d)
                        : pair.Value is int n ? XRecordHelpers.CreateIntValue(n)
                        : XRecordHelpers.CreateStringValue((string)pair.Value);
                    int at = -1;
                    // Only the master part is searched, so a key that also occurs in a slave group
                    // is never replaced there.
                    for (int i = 0; i + 1 < masterEnd; i += 2)
                        if ((data[i].Value as string) == pair.Key) { at = i; break; }
                    if (at >= 0) data[at + 1] = value;
                    else
                    {
                        // New keys go at the end of the master part, before Slave. Advancing
                        // masterEnd keeps them in the order added.
                        data.InsertRange(masterEnd, new[] { XRecordHelpers.CreateStringValue(pair.Key), value });
                        masterEnd += 2;
                    }
                }
                // The record is written before the attribute. If the attribute step throws, false
                // is returned, but the record change stays in the transaction.
                WriteRecord(br, tr, data.ToArray());
                if (attributeText != null) SetPkAttribute(br, tr, attributeText);
                return true;
            }
            catch (System.Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>Replaces the whole sign data record of a block, creating the dictionaries it needs.</summary>
        public static void WriteRecord(BlockReference br, Transaction tr, TypedValue[] data)
        {
            // The block must be open for write before its extension dictionary can be created.
            if (!br.IsWriteEnabled) br.UpgradeOpen();
            if (br.ExtensionDictionary.IsNull) br.CreateExtensionDictionary();
            var ext = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite);
            DBDictionary dict;
            if (ext.Contains(DictionaryKey)) dict = (DBDictionary)tr.GetObject(ext.GetAt(DictionaryKey), OpenMode.ForWrite);
            else
            {
                dict = new DBDictionary();
                ext.SetAt(DictionaryKey, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            if (dict.Contains(RecordKey))
            {
                var xr = (Xrecord)tr.GetObject(dict.GetAt(RecordKey), OpenMode.ForWrite);
                xr.Data = new ResultBuffer(data);
            }
            else
            {
                var xr = new Xrecord { Data = new ResultBuffer(data) };
                dict.SetAt(RecordKey, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }

        static void SetPkAttribute(BlockReference br, Transaction tr, string text)
        {
            foreach (ObjectId id in br.AttributeCollection)
            {
                var att = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                // The tag match ignores case. Finding the tag only confirms the attribute exists,
                // and the write goes through BlockAttr.
                if (att != null && string.Equals(att.Tag, "PK", StringComparison.OrdinalIgnoreCase))
                {
                    BlockAttr.TrySetAttribute(br.ObjectId, "PK", text, tr, out _);
                    return;
                }
            }
        }
    }
}
