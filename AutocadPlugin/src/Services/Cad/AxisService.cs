/*
 * Keeps one chosen curve as the drawing's main axis and classifies points as lying left or right
 * of it. The choice is stored in the named objects dictionary, in the ODD_AXES sub-dictionary, as
 * an Xrecord under MAIN. That Xrecord holds the curve's handle as hex text and a direction sign.
 * SetMainAxis writes the record, TryGetMainAxis resolves it back to an ObjectId and sign, Reset
 * removes the sub-dictionary, and ComputeSide takes the resolved id and sign. Every public method
 * opens and ends its own transaction, so callers pass only the Database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace AutocadPlugin.Services.Cad
{
    // Хранение/чтение главной оси через NOD -> DBDictionary (ODD_AXES) -> Xrecord (MAIN)
    public static class AxisService
    {
        /// <summary>
        /// Sub-dictionary key in the named objects dictionary; Reset, TryGetAxisDict and
        /// EnsureAxisDict all look it up.
        /// </summary>
        private const string DictKey = "ODD_AXES";
        /// <summary>
        /// Key of the single Xrecord inside that sub-dictionary.
        /// </summary>
        private const string MainKey = "MAIN";

        /// <summary>
        /// Erases the whole sub-dictionary; when it is absent nothing changes and the transaction
        /// still commits.
        /// </summary>
        public static void Reset(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DictKey))
                {
                    nod.UpgradeOpen();
                    var id = nod.GetAt(DictKey);
                    var dict = (DBDictionary)tr.GetObject(id, OpenMode.ForWrite);
                    dict.Erase(true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Records the curve with direction +1, replacing any earlier MAIN record, so a previously
        /// stored -1 is reset. The handle is stored rather than the ObjectId because ObjectIds are
        /// valid only for the current session, while handles persist in the drawing.
        /// </summary>
        public static void SetMainAxis(Database db, ObjectId polyId, AcGe.Point3d pickedPointWcs)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var poly = tr.GetObject(polyId, OpenMode.ForRead) as Curve;
                // Throwing here skips Commit, so disposing the transaction aborts it and nothing
                // is written.
                if (poly == null) throw new System.InvalidOperationException("Главная ось должна быть полилинией (Curve).");

                var dict = EnsureAxisDict(tr, db);
                var dataRb = new ResultBuffer(
                    new TypedValue((int)DxfCode.Text, polyId.Handle.ToString()), // Значение 1: handle оси
                    new TypedValue((int)DxfCode.Int16, (short)1)                 // Значение 2: начальное направление = +1
                );

                UpsertXrecord(tr, dict, MainKey, dataRb);
                tr.Commit();
            }
        }

        /// <summary>
        /// Result of TryGetMainAxis: the resolved axis id and its direction sign.
        /// </summary>
        public class MainAxisInfo
        {
            public ObjectId AxisId;
            public int DirSign; // +1 или -1
        }

        /// <summary>
        /// Returns null when the sub-dictionary, the MAIN entry, its data or a non-blank handle is
        /// missing, or when the handle does not resolve in this database. Those early returns
        /// dispose the read-only transaction without committing.
        /// </summary>
        public static MainAxisInfo TryGetMainAxis(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dict = TryGetAxisDict(tr, db);
                if (dict == null) return null;
                if (!dict.Contains(MainKey)) return null;

                var xr = (Xrecord)tr.GetObject(dict.GetAt(MainKey), OpenMode.ForRead);
                var arr = xr.Data?.AsArray();
                if (arr == null || arr.Length < 1) return null;

                var handleStr = arr[0].Value as string;
                if (string.IsNullOrWhiteSpace(handleStr)) return null;

                if (!TryHandleToObjectId(db, handleStr, out var id)) return null;

                // The sign defaults to +1 when the record holds only the handle. A second value
                // that is not a boxed short makes the unboxing cast throw, and that also gives +1.
                // So does any short other than -1 or 1, e.g. a stored 0 or 2 reads back as 1.
                int dirSign = 1;
                if (arr.Length >= 2)
                {
                    try { dirSign = (short)arr[1].Value; } catch { dirSign = 1; }
                    if (dirSign != -1 && dirSign != 1) dirSign = 1;
                }

                tr.Commit();
                return new MainAxisInfo { AxisId = id, DirSign = dirSign };
            }
        }

        /// <summary>
        /// Returns "L" or "R" for the side of the curve the point lies on, viewed in the XY plane
        /// along the axis direction. Points beyond the curve's ends are measured from the nearest
        /// end, because the closest point is taken without extending the curve. A dirSign of -1
        /// flips the tangent and so swaps L and R.
        /// </summary>
        public static string ComputeSide(Database db, ObjectId mainAxisId, AcGe.Point3d basePointWcs, int dirSign = 1)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var poly = tr.GetObject(mainAxisId, OpenMode.ForRead) as Curve;
                // An id that is not a Curve gives "?" rather than an exception.
                if (poly == null) return "?";

                // Ближайшая точка на кривой
                AcGe.Point3d p = poly.GetClosestPointTo(basePointWcs, false);

                // Параметр на кривой (для 2D полилинии — вещественное)
                double param = poly.GetParameterAtPoint(p);

                // Первая производная — это касательная (direction)
                var tangent = poly.GetFirstDerivative(param);
                if (tangent.Length < 1e-9) tangent = AcGe.Vector3d.XAxis; // фоллбэк на случай нулевой

                // Единичная касательная с учётом направления оси
                tangent = tangent.GetNormal() * dirSign;


                // Вектор от кривой до точки пользователя
                var v = basePointWcs - p; // PW - P

                // Знак по Z внешнего произведения tangent × v
                double cross = (tangent.X * v.Y) - (tangent.Y * v.X);

                // Committed before deciding; only locals are used after this point.
                tr.Commit();

                // Example: tangent (1,0), point offset (0,-2) gives cross = 1*(-2) - 0*0 = -2, so
                // the point is on the right; offset (0,2) gives +2, so it is on the left.
                if (cross > 1e-9) return "L";  // слева
                if (cross < -1e-9) return "R";  // справа
                // A point on the curve gives a cross product near zero, and so does a point beyond
                // an end whose offset runs along the end tangent.
                return "?";                 // почти на кривой
            }
        }







        // ---------- private helpers ----------

        private static DBDictionary TryGetAxisDict(Transaction tr, Database db)
        {
            // Read-only lookup that returns null instead of creating the sub-dictionary, so
            // TryGetMainAxis never writes.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(DictKey)) return null;
            var dictId = nod.GetAt(DictKey);
            return (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead);
        }

        /// <summary>
        /// Returns the sub-dictionary open for write, creating it on first use, because
        /// UpsertXrecord may add an entry to it.
        /// </summary>
        private static DBDictionary EnsureAxisDict(Transaction tr, Database db)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictKey))
            {
                var dictId = nod.GetAt(DictKey);
                return (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
            }

            nod.UpgradeOpen();
            var dict = new DBDictionary();
            nod.SetAt(DictKey, dict);
            // The new object must join the transaction so it is committed with it, or discarded if
            // the transaction aborts.
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        /// <summary>
        /// An existing Xrecord keeps its ObjectId and only has its data replaced; otherwise a new
        /// Xrecord is added under the key and registered with the transaction.
        /// </summary>
        private static void UpsertXrecord(Transaction tr, DBDictionary dict, string keyName, ResultBuffer dataRb)
        {
            if (dict.Contains(keyName))
            {
                var id = dict.GetAt(keyName);
                var xr = (Xrecord)tr.GetObject(id, OpenMode.ForWrite);
                xr.Data = dataRb;
                return;
            }

            var newX = new Xrecord { Data = dataRb };
            dict.SetAt(keyName, newX);
            tr.AddNewlyCreatedDBObject(newX, true);
        }

        /// <summary>
        /// Parses the hex handle text, e.g. "2A" gives 42, and looks it up without creating an id.
        /// A parse failure, a lookup exception or a null id all give false.
        /// </summary>
        private static bool TryHandleToObjectId(Database db, string handleStr, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                long hv = System.Convert.ToInt64(handleStr, 16);
                var handle = new Handle(hv);
                id = db.GetObjectId(false, handle, 0);
                return !id.IsNull;
            }
            catch
            {
                return false;
            }
        }
    }
}
