using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;
using PicketPlugin;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Reads and writes a sign's SignData. Format: the sign BlockReference's extension dictionary holds the
    /// dictionary ODD_SIGN_DATA with the Xrecord DATA, a list of pairs (DxfCode.Text key, typed value). Keys are
    /// the SignData field names; strings are Text (1), doubles Real (40), ints Int32 (90) and bools Int32 0/1;
    /// a null string is left out. Slaves follow the master's pairs: each starts with ("Slave", OrderIndex) and
    /// goes on with its SlaveSpec fields. The record is read and written through PicketPlugin's
    /// SignDataPicketWriter, which also rewrites the master's picket, side and axis-binding pairs of it.
    /// </summary>
    public static class SignDataService
    {
        private const string SlaveKey = "Slave";

        private static readonly FieldInfo[] MasterFields = Array.FindAll(typeof(SignData).GetFields(), f => f.Name != "Slaves");
        private static readonly FieldInfo[] SlaveFields = Array.FindAll(typeof(SlaveSpec).GetFields(), f => f.Name != "OrderIndex");

        /// <summary>False, never a throw, for anything that is not a live sign block.</summary>
        public static bool TryRead(Transaction tr, ObjectId blockId, out SignData data)
        {
            data = null;
            try
            {
                if (tr == null || blockId.IsNull || !blockId.IsValid || blockId.IsErased) return false;
                return TryReadBlock(tr, tr.GetObject(blockId, OpenMode.ForRead) as BlockReference, out data);
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }

        /// <summary>Reads the record of a block that may already be erased (see SignDeletionReactorService).</summary>
        internal static bool TryReadBlock(Transaction tr, BlockReference block, out SignData data)
        {
            data = null;
            try
            {
                List<TypedValue> values;
                if (!SignDataPicketWriter.TryReadRecord(block, tr, out values)) return false;

                var result = new SignData { Slaves = new List<SlaveSpec>() };
                SlaveSpec slave = null;
                for (int i = 0; i + 1 < values.Count; i += 2)
                {
                    string key = values[i].Value as string;
                    object value = values[i + 1].Value;
                    if (key == SlaveKey)
                    {
                        slave = new SlaveSpec { OrderIndex = Convert.ToInt32(value, CultureInfo.InvariantCulture) };
                        result.Slaves.Add(slave);
                        continue;
                    }
                    FieldInfo field = Array.Find(slave == null ? MasterFields : SlaveFields, f => f.Name == key);
                    if (field != null) field.SetValue((object)slave ?? result, FromStored(field.FieldType, value));
                }
                data = result;
                return true;
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }

        public static void Write(Transaction tr, BlockReference block, SignData data)
        {
            var values = new List<TypedValue>();
            AddFields(values, MasterFields, data);
            if (data.Slaves != null)
            {
                foreach (SlaveSpec slave in data.Slaves)
                {
                    values.Add(new TypedValue((int)DxfCode.Text, SlaveKey));
                    values.Add(new TypedValue((int)DxfCode.Int32, slave.OrderIndex));
                    AddFields(values, SlaveFields, slave);
                }
            }

            SignDataPicketWriter.WriteRecord(block, tr, values.ToArray());
        }

        private static void AddFields(List<TypedValue> values, FieldInfo[] fields, object owner)
        {
            foreach (FieldInfo field in fields)
            {
                object value = field.GetValue(owner);
                if (value == null) continue;
                values.Add(new TypedValue((int)DxfCode.Text, field.Name));
                if (value is string s) values.Add(new TypedValue((int)DxfCode.Text, s));
                else if (value is double d) values.Add(new TypedValue((int)DxfCode.Real, d));
                else if (value is bool b) values.Add(new TypedValue((int)DxfCode.Int32, b ? 1 : 0));
                else values.Add(new TypedValue((int)DxfCode.Int32, Convert.ToInt32(value, CultureInfo.InvariantCulture)));
            }
        }

        private static object FromStored(Type type, object value)
        {
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
