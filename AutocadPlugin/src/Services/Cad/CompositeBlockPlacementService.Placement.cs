/*
 * Places a composite sign block with a leader in the active drawing, and builds the stationing
 * preview shown in its parameters dialog. Place finds the code's rule in the composite block JSON
 * rules and asks for a leader start and end point. It then opens the dialog through
 * ShowPlacementDialog, which fills the axis list from CollectAxisChoices and calls BuildPreview
 * each time an axis is picked. After that it loads the block definition from a temporary copy,
 * draws a two-vertex leader polyline, and inserts the block, its metadata and its labels in one
 * transaction. The preview runs StationingCalculator.ComputeOne either on the chosen axis itself
 * or, for a secondary axis, at the point where that axis meets its parent main axis. Rule lookups
 * by code and by DWG block name both read the same JSON through LoadRulesJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Services.Telemetry;
using AutocadPlugin.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StationingPlugin;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Размещение составных блоков: полиэкранчик указателя и блоки знака/светофора.
    /// </summary>
    public static partial class CompositeBlockPlacementService
    {
        /// <summary>
        /// Returns null on anything but OK, and Place then stops without drawing. The form's
        /// preview callback captures the database and both points, so each axis the user picks is
        /// restationed against the same attach and tail points.
        /// </summary>
        private static AxisContext ShowPlacementDialog(
            Database database,
            Point3d attachPoint,
            Point3d tailPoint,
            string presetAxisUid,
            string note)
        {
            CompositeBlockParametersForm.AxisChoice selectedAxis;
            // The out value is the entry the form opens with; it falls back to the empty auto
            // entry when no axis is found.
            var axisChoices = CollectAxisChoices(database, presetAxisUid, out selectedAxis);
            using (var form = new CompositeBlockParametersForm(
                axisChoices,
                selectedAxis,
                axis => BuildPreview(database, axis, attachPoint, tailPoint),
                note))
            {
                if (Application.ShowModalDialog(form) != DialogResult.OK)
                    return null;

                // A null selection leaves the uid, kind, name and handle as empty strings rather
                // than null. Empty picket text is replaced by the no-axis placeholder.
                CompositeBlockParametersForm.AxisChoice chosen = form.SelectedAxis;
                return new AxisContext
                {
                    SideCode = form.SideCode,
                    PicketText = string.IsNullOrWhiteSpace(form.PicketText) ? "ось не задана" : form.PicketText,
                    PicketNote = form.PicketNote,
                    Note = form.Note,
                    AxisUid = chosen != null ? chosen.Uid : "",
                    AxisKind = chosen != null ? chosen.Kind : "",
                    AxisName = chosen != null ? chosen.Name : "",
                    AxisHandle = chosen != null ? chosen.Handle : ""
                };
            }
        }

        /// <summary>
        /// Builds the axis list in a fixed order: an auto entry with no axis, then the main axis if
        /// one is stored, then the secondary axes in sorted order. The preselected entry is decided
        /// as entries are added, so a later match replaces an earlier one.
        /// </summary>
        private static List<CompositeBlockParametersForm.AxisChoice> CollectAxisChoices(
            Database database,
            string presetAxisUid,
            out CompositeBlockParametersForm.AxisChoice selectedAxis)
        {
            var choices = new List<CompositeBlockParametersForm.AxisChoice>();
            var auto = new CompositeBlockParametersForm.AxisChoice { Text = "" };
            choices.Add(auto);
            selectedAxis = auto;
            // The preset uid is normalized so it can be compared with the normalized uids read
            // from each axis.
            presetAxisUid = AxisStorage.NormalizeAxisUid(presetAxisUid);

            if (database == null)
                return choices;

            try
            {
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    ObjectId currentAxis = ObjectId.Null;
                    // The success flag is ignored; if no current axis is stored, currentAxis stays
                    // ObjectId.Null and only matches an axis with a null id.
                    DocStateStorage.TryGetCurrentAxis(database, tr, out currentAxis);
                    AxisStorage.AxisInfo mainAxis = null;
                    ObjectId mainAxisId;
                    if (AxisStorage.TryGetMainAxis(database, tr, out mainAxisId) &&
                        !mainAxisId.IsNull)
                    {
                        AxisStorage.TryReadAxisInfo(mainAxisId, tr, out mainAxis);
                    }
                    if (mainAxis != null)
                    {
                        // The main axis gets empty Text, the same as the auto entry; the two
                        // differ only in their axis fields.
                        CompositeBlockParametersForm.AxisChoice mainChoice = CreateAxisChoice("", mainAxis);
                        choices.Add(mainChoice);
                        if (!string.IsNullOrWhiteSpace(presetAxisUid) &&
                            string.Equals(presetAxisUid, AxisStorage.NormalizeAxisUid(mainAxis.Uid), StringComparison.OrdinalIgnoreCase))
                        {
                            selectedAxis = mainChoice;
                        }
                        else if (currentAxis == mainAxis.AxisId)
                        {
                            selectedAxis = mainChoice;
                        }
                        else if (selectedAxis == auto)
                        {
                            selectedAxis = mainChoice;
                        }
                    }

                    // Only secondary axes are listed here. They are ordered by AdditionalIndex,
                    // then by letter, then by display name, with a case-insensitive
                    // current-culture comparison; for example, indexes 2 and 1 are listed as 1,
                    // then 2. ToList finishes the query before the loop adds entries.
                    foreach (AxisStorage.AxisInfo axis in AxisStorage.CollectAxisInfos(database, tr)
                        .Where(a => a.IsSecondary)
                        .OrderBy(a => a.AdditionalIndex)
                        .ThenBy(a => a.Letter ?? "", StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(a => a.DisplayName ?? "", StringComparer.CurrentCultureIgnoreCase)
                        .ToList())
                    {
                        CompositeBlockParametersForm.AxisChoice choice = CreateAxisChoice(axis.DisplayName, axis);
                        choices.Add(choice);
                        // The preset uid is checked before the current axis for each entry. A
                        // secondary match still overrides a main axis that was chosen earlier.
                        if (!string.IsNullOrWhiteSpace(presetAxisUid) &&
                            string.Equals(presetAxisUid, AxisStorage.NormalizeAxisUid(axis.Uid), StringComparison.OrdinalIgnoreCase))
                        {
                            selectedAxis = choice;
                        }
                        else if (currentAxis == axis.AxisId)
                        {
                            selectedAxis = choice;
                        }
                    }

                    // The transaction only reads, and committing it ends it normally.
                    tr.Commit();
                }
            }
            catch
            {
                // Фоллбэк оставляем пригодным для ввода x.xx, если список осей не удалось прочитать.
            }

            return choices;
        }

        /// <summary>
        /// With a null axis every string is empty and AxisId is Null. The uid and road category are
        /// stored normalized, so later comparisons with normalized values match.
        /// </summary>
        private static CompositeBlockParametersForm.AxisChoice CreateAxisChoice(string text, AxisStorage.AxisInfo axis)
        {
            return new CompositeBlockParametersForm.AxisChoice
            {
                Text = text ?? "",
                AxisId = axis != null ? axis.AxisId : ObjectId.Null,
                Handle = axis != null ? axis.HandleString : "",
                Name = axis != null ? axis.Name ?? "" : "",
                Uid = axis != null ? AxisStorage.NormalizeAxisUid(axis.Uid) : "",
                Kind = axis != null ? axis.Kind ?? "" : "",
                RoadCategory = axis != null ? AxisStorage.NormalizeRoadCategory(axis.RoadCategory) : ""
            };
        }

        /// <summary>
        /// Called by the dialog for each axis choice. Every failure, including an exception,
        /// returns the default preview: side "R", the no-axis picket text and an empty note. The
        /// stored uid is resolved first, and the cached AxisId is used when the uid is empty or no
        /// longer resolves.
        /// </summary>
        private static CompositeBlockParametersForm.PreviewData BuildPreview(
            Database database,
            CompositeBlockParametersForm.AxisChoice axis,
            Point3d attachPoint,
            Point3d tailPoint)
        {
            var data = new CompositeBlockParametersForm.PreviewData
            {
                SideCode = "R",
                PicketText = "ось не задана",
                PicketNote = ""
            };
            if (database == null || axis == null)
                return data;

            string axisUid = AxisStorage.NormalizeAxisUid(axis.Uid);
            // The auto entry has neither a uid nor an id, so it always gets the default preview.
            if (string.IsNullOrWhiteSpace(axisUid) && axis.AxisId.IsNull)
                return data;

            try
            {
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    ObjectId axisId = !string.IsNullOrWhiteSpace(axisUid)
                        ? AxisStorage.TryGetAxisIdByUid(database, tr, axisUid)
                        : ObjectId.Null;
                    if (axisId.IsNull)
                        axisId = axis.AxisId;
                    AxisStorage.AxisInfo axisInfo;
                    if (axisId.IsNull ||
                        !AxisStorage.TryReadAxisInfo(axisId, tr, out axisInfo) ||
                        axisInfo == null)
                    {
                        return data;
                    }

                    Polyline axisPolyline;
                    if (!TryOpenPolyline(tr, axisId, out axisPolyline))
                        return data;

                    // A secondary axis is stationed on its parent main axis; any other axis is
                    // stationed directly at the attach point.
                    CompositeBlockParametersForm.PreviewData result = axisInfo.IsSecondary
                        ? BuildSecondaryPreview(database, tr, axisPolyline, axisInfo, attachPoint, tailPoint)
                        : BuildPolylinePreview(axisPolyline, axisInfo, attachPoint, tailPoint);

                    tr.Commit();
                    // The dispatched builders return a PreviewData on every path, so the fallback
                    // only guards against a null result.
                    return result ?? data;
                }
            }
            catch
            {
                return data;
            }
        }

        /// <summary>
        /// Stations the attach point along the axis. A DirSign other than -1 counts as forward. The
        /// shown picket is clamped to the range from 0 to the polyline length; when the point falls
        /// outside that range, the note gives its distance from the boundary endpoint instead.
        /// </summary>
        private static CompositeBlockParametersForm.PreviewData BuildPolylinePreview(
            Polyline axisPolyline,
            AxisStorage.AxisInfo axisInfo,
            Point3d attachPoint,
            Point3d tailPoint)
        {
            var data = new CompositeBlockParametersForm.PreviewData
            {
                SideCode = "R",
                PicketText = "ось не задана",
                PicketNote = ""
            };
            if (axisPolyline == null || axisInfo == null)
                return data;

            int dirSign = axisInfo.DirSign == -1 ? -1 : 1;
            var attachPoint2d = new Point2d(attachPoint.X, attachPoint.Y);
            double station;
            string side;
            string error;
            if (!StationingCalculator.ComputeOne(axisPolyline, attachPoint2d, dirSign, out station, out side, out error))
                return data;

            // The side comes from the tail point first; the side ComputeOne gave for the attach
            // point is only the fallback.
            string detectedSide = ResolveSide(axisPolyline, axisInfo, tailPoint, side);
            // Only additional axes carry a letter suffix on the picket text.
            string suffix = axisInfo.IsAdditional
                ? AxisStorage.NormalizeAxisLetter(axisInfo.Letter)
                : "";
            double len = axisPolyline.Length;
            double sFormatted = station;
            string note = "";
            // Example: with DirSign 1 and a station of -12.3, the picket shows 0, the endpoint is
            // vertex 0, and the note reads the attach point's distance from vertex 0, rounded to
            // 0.1, followed by the formatted zero picket.
            if (station < 0.0)
            {
                sFormatted = 0.0;
                int n = axisPolyline.NumberOfVertices;
                // With DirSign -1 the stationing starts at the last vertex, so that vertex is the
                // zero end.
                Point2d endpoint = (dirSign == 1)
                    ? axisPolyline.GetPoint2dAt(0)
                    : axisPolyline.GetPoint2dAt(n - 1);
                note = FormatOffsetNote(Math.Round(attachPoint2d.GetDistanceTo(endpoint), 1),
                    StationingPlugin.StationFormat.FormatOne(sFormatted, suffix, 1));
            }
            else if (station > len)
            {
                sFormatted = len;
                int n = axisPolyline.NumberOfVertices;
                // The far end is the last vertex for forward stationing and the first vertex for
                // reversed stationing.
                Point2d endpoint = (dirSign == 1)
                    ? axisPolyline.GetPoint2dAt(n - 1)
                    : axisPolyline.GetPoint2dAt(0);
                note = FormatOffsetNote(Math.Round(attachPoint2d.GetDistanceTo(endpoint), 1),
                    StationingPlugin.StationFormat.FormatOne(sFormatted, suffix, 1));
            }

            data.SideCode = IsValidSide(detectedSide) ? detectedSide : "R";
            data.PicketText = StationingPlugin.StationFormat.FormatOne(sFormatted, suffix, 1);
            data.PicketNote = note;
            return data;
        }

        /// <summary>
        /// For a secondary axis the picket is not taken at the attach point. It is the main-axis
        /// station of the junction where the secondary axis meets its parent, and the note gives
        /// the attach point's distance from the main axis. The parent uid must resolve to an axis
        /// that is not itself secondary; otherwise the default preview is returned.
        /// </summary>
        private static CompositeBlockParametersForm.PreviewData BuildSecondaryPreview(
            Database database,
            Transaction tr,
            Polyline secondaryPolyline,
            AxisStorage.AxisInfo secondaryInfo,
            Point3d attachPoint,
            Point3d tailPoint)
        {
            var data = new CompositeBlockParametersForm.PreviewData
            {
                SideCode = "R",
                PicketText = "ось не задана",
                PicketNote = ""
            };
            string mainUid = secondaryInfo != null
                ? AxisStorage.NormalizeAxisUid(secondaryInfo.ParentUid)
                : "";
            if (string.IsNullOrWhiteSpace(mainUid))
                return data;

            ObjectId mainAxisId = AxisStorage.TryGetAxisIdByUid(database, tr, mainUid);
            AxisStorage.AxisInfo mainInfo;
            if (mainAxisId.IsNull ||
                !AxisStorage.TryReadAxisInfo(mainAxisId, tr, out mainInfo) ||
                mainInfo == null ||
                mainInfo.IsSecondary)
            {
                return data;
            }

            Polyline mainPolyline;
            if (!TryOpenPolyline(tr, mainAxisId, out mainPolyline))
                return data;

            int dirSign = mainInfo.DirSign == -1 ? -1 : 1;
            double localS;
            string localError;
            // The main axis's DirSign is passed, so the junction is stationed in the main axis's
            // direction.
            if (!TryComputeStationing(mainPolyline, secondaryPolyline, dirSign, out localS, out localError))
                return data;

            // The junction station is clamped to the main axis; for example, -3 becomes 0.
            double totalS = localS;
            if (totalS < 0.0)
                totalS = 0.0;
            if (totalS > mainPolyline.Length)
                totalS = mainPolyline.Length;

            // The side is judged against the main axis, and "R" is the fallback because no
            // attach-point side is available here.
            string detectedSide = ResolveSide(mainPolyline, mainInfo, tailPoint, "R");

            // Passing false means the polyline is not extended. The distance is measured in 3D, so
            // any Z difference adds to it.
            Point3d closest = mainPolyline.GetClosestPointTo(attachPoint, false);
            double distanceMeters = attachPoint.DistanceTo(closest);

            string suffix = mainInfo.IsAdditional
                ? AxisStorage.NormalizeAxisLetter(mainInfo.Letter)
                : "";
            data.SideCode = IsValidSide(detectedSide) ? detectedSide : "R";
            data.PicketText = StationingPlugin.StationFormat.FormatOne(totalS, suffix, 1);
            data.PicketNote = FormatDistanceFromAxis(distanceMeters);
            return data;
        }

        /// <summary>
        /// Null or invalid input, an erased id, and any entity that is not a lightweight Polyline
        /// all return false. The out value is then null, and exceptions from GetObject are
        /// swallowed.
        /// </summary>
        private static bool TryOpenPolyline(Transaction tr, ObjectId id, out Polyline polyline)
        {
            polyline = null;
            if (tr == null || id.IsNull || !id.IsValid || id.IsErased)
                return false;

            try
            {
                polyline = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                return polyline != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Определяет сторону для превью: сначала по точке хвоста через ComputeOne,
        /// затем по геометрии оси; иначе возвращает переданную сторону.
        /// </summary>
        private static string ResolveSide(
            Polyline axisPolyline,
            AxisStorage.AxisInfo axisInfo,
            Point3d tailPoint,
            string coordinateSide)
        {
            // An invalid fallback side is replaced by "R" before any geometry is tried.
            coordinateSide = IsValidSide(coordinateSide) ? coordinateSide : "R";
            if (axisPolyline == null || axisInfo == null)
                return coordinateSide;

            int dirSign = axisInfo.DirSign == -1 ? -1 : 1;
            double localS;
            string localSide;
            string error;
            // The station from this call is discarded; only its side is used, and only when it is
            // valid.
            if (StationingCalculator.ComputeOne(
                    axisPolyline,
                    new Point2d(tailPoint.X, tailPoint.Y),
                    dirSign,
                    out localS,
                    out localSide,
                    out error) &&
                IsValidSide(localSide))
            {
                return localSide;
            }

            string detectedSide = ComputeSideFromGeometry(axisPolyline, tailPoint, dirSign);
            if (!IsValidSide(detectedSide))
                return coordinateSide;

            return detectedSide;
        }

        /// <summary>
        /// Finds which side of the axis the tail lies on. It takes the tangent at the closest
        /// point, flips it for reversed stationing, and reads the sign of the z component of the
        /// cross product with the vector from the closest point to the tail. Example: tangent (1,0)
        /// and tail offset (0,2) give a cross of 2, so the result is "L"; offset (0,-2) gives "R".
        /// A tail within 1e-9 of the axis line, or any exception, gives "?".
        /// </summary>
        private static string ComputeSideFromGeometry(Polyline axisPolyline, Point3d tailPoint, int dirSign)
        {
            if (axisPolyline == null)
                return "?";

            try
            {
                Point3d closest = axisPolyline.GetClosestPointTo(tailPoint, false);
                double param = axisPolyline.GetParameterAtPoint(closest);
                Vector3d tangent = axisPolyline.GetFirstDerivative(param);
                // A zero-length derivative is replaced by the X axis, so GetNormal is never called
                // on a zero vector.
                if (tangent.Length <= Tolerance.Global.EqualVector)
                    tangent = Vector3d.XAxis;
                tangent = tangent.GetNormal() * (dirSign == -1 ? -1 : 1);

                Vector3d toTail = tailPoint - closest;
                double cross = tangent.X * toTail.Y - tangent.Y * toTail.X;
                if (cross > 1e-9)
                    return "L";
                if (cross < -1e-9)
                    return "R";
            }
            catch
            {
            }

            return "?";
        }

        /// <summary>
        /// The junction is the first segment intersection found between the two axes. If the axes
        /// do not cross, it is the endpoint of the secondary axis that lies closest to the main
        /// axis. The junction's station along the main axis is the result, and the side ComputeOne
        /// reports is discarded.
        /// </summary>
        private static bool TryComputeStationing(
            Polyline mainPolyline,
            Polyline secondaryPolyline,
            int dirSign,
            out double station,
            out string error)
        {
            station = 0.0;
            error = null;
            if (mainPolyline == null || secondaryPolyline == null)
            {
                error = "Ось отсутствует.";
                return false;
            }
            // Both polylines need at least one segment, because the intersection loops and the
            // endpoint lookup index vertices 0 and n-1.
            if (mainPolyline.NumberOfVertices < 2 || secondaryPolyline.NumberOfVertices < 2)
            {
                error = "Ось слишком короткая.";
                return false;
            }

            Point2d junction;
            if (!TryFindIntersection(mainPolyline, secondaryPolyline, out junction))
                junction = GetNearestEndpoint(mainPolyline, secondaryPolyline);

            string side;
            return StationingCalculator.ComputeOne(mainPolyline, junction, dirSign, out station, out side, out error);
        }

        /// <summary>
        /// Checks every segment pair, so the cost grows with the product of the two vertex counts.
        /// It returns the first hit in vertex order of the first polyline, then the second, not the
        /// hit nearest any point. Only straight chords between vertices are tested, so arc bulges
        /// are ignored, and the closing segment of a closed polyline is not included.
        /// </summary>
        private static bool TryFindIntersection(Polyline first, Polyline second, out Point2d intersection)
        {
            intersection = default(Point2d);
            for (int i = 0; i < first.NumberOfVertices - 1; i++)
            {
                Point2d a1 = first.GetPoint2dAt(i);
                Point2d a2 = first.GetPoint2dAt(i + 1);
                for (int j = 0; j < second.NumberOfVertices - 1; j++)
                {
                    Point2d b1 = second.GetPoint2dAt(j);
                    Point2d b2 = second.GetPoint2dAt(j + 1);
                    if (TrySegmentIntersection(a1, a2, b1, b2, out intersection))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Solves a1 + t·r = b1 + u·d with t = cross(b1-a1, d)/cross(r, d) and u = cross(b1-a1,
        /// r)/cross(r, d). Example: for a from (0,0) to (2,0) and b from (1,-1) to (1,1), the
        /// denominator is 4 and t = u = 2/4 = 0.5, which gives (1,0).
        /// </summary>
        private static bool TrySegmentIntersection(Point2d a1, Point2d a2, Point2d b1, Point2d b2, out Point2d intersection)
        {
            intersection = default(Point2d);
            Vector2d r = a2 - a1;
            Vector2d d = b2 - b1;
            double denominator = Cross2d(r, d);
            // Parallel or collinear segments are reported as not crossing, even when they overlap.
            if (Math.Abs(denominator) < 1e-9)
                return false;

            Vector2d offset = b1 - a1;
            double t = Cross2d(offset, d) / denominator;
            double u = Cross2d(offset, r) / denominator;
            // The small tolerance on t and u accepts a touch exactly at a segment end, such as a
            // secondary axis that starts on the main axis.
            if (t < -1e-7 || t > 1.0000001 || u < -1e-7 || u > 1.0000001)
                return false;

            intersection = a1 + r * t;
            return true;
        }

        /// <summary>
        /// Each endpoint of the secondary axis is measured to its closest point on the main axis
        /// without extension. A tie picks the start, and Z is dropped from the result.
        /// </summary>
        private static Point2d GetNearestEndpoint(Polyline mainPolyline, Polyline secondaryPolyline)
        {
            Point3d start = secondaryPolyline.GetPoint3dAt(0);
            Point3d end = secondaryPolyline.GetPoint3dAt(secondaryPolyline.NumberOfVertices - 1);
            Point3d closestToStart = mainPolyline.GetClosestPointTo(start, false);
            Point3d closestToEnd = mainPolyline.GetClosestPointTo(end, false);
            double startDistance = start.DistanceTo(closestToStart);
            double endDistance = end.DistanceTo(closestToEnd);
            Point3d nearest = startDistance <= endDistance ? start : end;
            return new Point2d(nearest.X, nearest.Y);
        }

        /// <summary>
        /// The z component of the 3D cross product of two vectors in the XY plane; its sign gives
        /// the turn direction from the first vector to the second.
        /// </summary>
        private static double Cross2d(Vector2d first, Vector2d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }

        /// <summary>
        /// Uses invariant culture with one fixed decimal, so the separator is a dot and 12.34 shows
        /// as "12.3".
        /// </summary>
        private static string FormatOffsetNote(double distanceMeters, string boundaryPicket)
        {
            return distanceMeters.ToString("0.0", CultureInfo.InvariantCulture) +
                " м от " + boundaryPicket;
        }

        /// <summary>
        /// Uses ru-RU formatting, so the separator is a comma and trailing zeros are dropped. For
        /// example, 3.04 rounds to 3.0 and shows as "3 м от оси". Math.Round rounds halves to even,
        /// so 2.25 shows as "2,2".
        /// </summary>
        private static string FormatDistanceFromAxis(double distanceMeters)
        {
            double rounded = Math.Round(Math.Abs(distanceMeters), 1);
            return rounded.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")) + " м от оси";
        }

        /// <summary>
        /// Returns false only when the code has no composite rule. Every other outcome returns
        /// true, including user cancellation, and error is set only for real failures, staying null
        /// on success or cancel.
        /// </summary>
        public static bool Place(string code, out string error)
        {
            error = null;
            SignDefinition description;
            if (!TryGetRule(code, out description))
                return false;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                error = "Нет активного чертежа.";
                return true;
            }

            Database db = doc.Database;
            Editor editor = doc.Editor;

            // GetPoint returns UCS coordinates, so both points are transformed to WCS before any
            // geometry or entity creation.
            PromptPointResult startPrompt = editor.GetPoint("\nОснование выноски: ");
            if (startPrompt.Status != PromptStatus.OK)
                return true;

            Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            Point3d attachPoint = startPrompt.Value.TransformBy(ucs);

            // The right-side block file is checked before the second prompt, so a missing file is
            // reported before the user places the leader end.
            string side = "R";
            string blockName = SelectSideBlockName(description, side);
            string blockPath = Path.Combine(BlockService.GetBlocksDirectory(), blockName + ".dwg");
            if (!File.Exists(blockPath))
            {
                error = "Файл составного блока не найден: " + blockPath;
                return true;
            }

            PromptPointOptions endOptions = new PromptPointOptions(
                "\nКонец выноски / базовая точка блока: ");
            // BasePoint is given the untransformed UCS value because prompt options work in UCS;
            // it draws the rubber band from the first point.
            endOptions.BasePoint = startPrompt.Value;
            endOptions.UseBasePoint = true;
            PromptPointResult endPrompt = editor.GetPoint(endOptions);
            if (endPrompt.Status != PromptStatus.OK)
                return true;

            Point3d basePoint = endPrompt.Value.TransformBy(ucs);

            // The leader vector sets the block rotation, so a zero-length leader is rejected.
            Vector3d leaderVector = basePoint - attachPoint;
            if (leaderVector.Length <= Tolerance.Global.EqualPoint)
            {
                error = "Выноска слишком короткая.";
                return true;
            }

            string layerName = string.IsNullOrWhiteSpace(description.Layer) ? DefaultLayer : description.Layer;

            AxisContext parameters = ShowPlacementDialog(
                db, attachPoint, basePoint, "", "");
            if (parameters == null)
                return true;

            // The dialog may have changed the side, so the block name, rotation and file path are
            // computed again and rechecked.
            side = IsValidSide(parameters.SideCode) ? parameters.SideCode : "R";
            blockName = SelectSideBlockName(description, side);
            double blockRotation = GetDirectionAngle(description, side, leaderVector);
            blockPath = Path.Combine(BlockService.GetBlocksDirectory(), blockName + ".dwg");
            if (!File.Exists(blockPath))
            {
                error = "Файл составного блока не найден: " + blockPath;
                return true;
            }

            try
            {
                LayerService.EnsureLayers(db);
                SignTrafficMarkerService.EnsureSignBlocks(db);

                // The definition is loaded from a temporary copy under the block name. The finally
                // block removes the copy on both success and the early return.
                string tempBlockPath = null;
                try
                {
                    tempBlockPath = CopyBlockDefinitionToTemp(blockPath, blockName);
                    if (!BlockService.EnsureBlockDefinitionFromFileAs(db, tempBlockPath, blockName))
                    {
                        error = "Не удалось загрузить определение блока: " + blockName;
                        return true;
                    }
                }
                finally
                {
                    DeleteTempFile(tempBlockPath);
                }

                // The leader, block reference, metadata and labels are all created in this one
                // transaction. An exception or an early return before Commit disposes it without
                // committing, so none of them are kept.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    EnsureLayerOn(tr, db, layerName);
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (!bt.Has(blockName))
                    {
                        error = "Определение блока не найдено в чертеже: " + blockName;
                        return true;
                    }
                    // Entities go into whichever space is current, model or a paper layout.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    // The leader vertices keep only X and Y from the WCS points, so any Z of the
                    // picked points is lost.
                    Polyline guideline = new Polyline { Layer = layerName };
                    guideline.AddVertexAt(0, new Point2d(attachPoint.X, attachPoint.Y), 0, 0, 0);
                    guideline.AddVertexAt(1, new Point2d(basePoint.X, basePoint.Y), 0, 0, 0);
                    space.AppendEntity(guideline);
                    tr.AddNewlyCreatedDBObject(guideline, true);
                    // The leader is tagged with the rule code and block name before the block
                    // reference exists.
                    WriteCompositeAxisMetadata(tr, guideline, description.Code, blockName, LeaderOwnerKind, "", null);

                    ProjectSettings settings = ProjectSettingsService.Load(db, tr);
                    // The sign scale and text height from the project settings are passed through
                    // the Normalize methods before being used for the block and its labels.
                    double blockScale = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
                    double textHeight = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);

                    BlockReference blockRef = new BlockReference(basePoint, bt[blockName])
                    {
                        Layer = layerName,
                        Rotation = blockRotation,
                        ScaleFactors = new Scale3d(blockScale, blockScale, blockScale)
                    };
                    space.AppendEntity(blockRef);
                    tr.AddNewlyCreatedDBObject(blockRef, true);
                    blockRef.RecordGraphicsModified(true);
                    // Receives both the block reference and the leader together with the dialog
                    // parameters, so it runs after both are appended to the database.
                    StoreCompositeEntities(tr, blockRef, guideline, description.Code, blockName, parameters);

                    PlaceSignLabels(
                        tr,
                        db,
                        space,
                        description,
                        blockName,
                        blockRef,
                        guideline,
                        parameters,
                        blockScale,
                        textHeight,
                        false);

                    // Receives the chosen axis uid, which is empty when the user kept the auto
                    // entry.
                    SignTrafficMarkerService.ApplyFaceFlowByUid(tr, db, blockRef.ObjectId, guideline.ObjectId, parameters.AxisUid);

                    tr.Commit();
                }

                // The regen runs after the commit, so the new entities are redrawn from the
                // committed state.
                doc.Editor.Regen();
                TelemetryService.Track("Поставлен блок " + description.Title);
                doc.Editor.WriteMessage("\n[RS] Составной блок '" + description.Title + "' добавлен.");
                return true;
            }
            catch (Exception ex)
            {
                error = "Ошибка вставки составного блока: " + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Each call goes through TryGetRule, which calls LoadRulesJson on each lookup.
        /// </summary>
        public static bool IsCompositeCode(string code)
        {
            SignDefinition description;
            return TryGetRule(code, out description);
        }

        /// <summary>
        /// Ищет описание составного блока в <c>rules.composite_blocks.json</c>
        /// по коду или по псевдониму из раздела aliases.
        /// </summary>
        private static bool TryGetRule(string code, out SignDefinition description)
        {
            // The code is normalized first; an empty result matches nothing.
            description = null;
            string key = NormalizeBlockName(code);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            JObject root = LoadRulesJson();
            JObject blocks = root?["blocks"] as JObject;
            JObject block = blocks?[key] as JObject;
            // Aliases are followed only one level: a key missing from blocks is looked up in
            // aliases, and the canonical name found there must exist directly in blocks. For
            // example, alias "A" mapped to "B" loads blocks["B"], and Code becomes the normalized
            // "B".
            if (block == null)
            {
                // If root or the aliases section is missing, the null-conditional access yields
                // null and the lookup fails.
                string canonical = (string)root?["aliases"]?[key];
                if (!string.IsNullOrWhiteSpace(canonical))
                {
                    key = NormalizeBlockName(canonical);
                    block = blocks?[key] as JObject;
                }
            }
            if (block == null)
                return false;
            // Missing fields fall back to the resolved key, to empty strings for the left and
            // right variants, and to DefaultLayer for the layer. All values are trimmed.
            description = new SignDefinition
            {
                Code = key,
                DisplayCode = ((string)block["displayCode"] ?? key).Trim(),
                Title = ((string)block["title"] ?? key).Trim(),
                BlockName = ((string)block["block"] ?? key).Trim(),
                LeftBlockName = ((string)block["blockLeft"] ?? "").Trim(),
                RightBlockName = ((string)block["blockRight"] ?? "").Trim(),
                Layer = ((string)block["layer"] ?? DefaultLayer).Trim()
            };
            return true;
        }

        /// <summary>
        /// Ищет описание составного блока по имени DWG-блока
        /// (основного, левого или правого варианта).
        /// </summary>
        private static bool TryFindRuleByBlockName(string blockName, out SignDefinition description)
        {
            // Scans the blocks in JSON order and returns the first one whose main, left or right
            // block name equals the normalized name, ignoring case. Aliases are not consulted
            // here.
            description = null;
            string key = NormalizeBlockName(blockName);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            JObject blocks = LoadRulesJson()?["blocks"] as JObject;
            if (blocks == null)
                return false;

            foreach (JProperty property in blocks.Properties())
            {
                JObject block = property.Value as JObject;
                if (block == null)
                    continue;

                string code = NormalizeBlockName(property.Name);
                // When "block" is absent, the main name defaults to the normalized property name,
                // so a block can still be found by its own code.
                string mainName = ((string)block["block"] ?? code).Trim();
                string leftName = ((string)block["blockLeft"] ?? "").Trim();
                string rightName = ((string)block["blockRight"] ?? "").Trim();
                if (string.Equals(key, NormalizeBlockName(mainName), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, NormalizeBlockName(leftName), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, NormalizeBlockName(rightName), StringComparison.OrdinalIgnoreCase))
                {
                    description = new SignDefinition
                    {
                        Code = code,
                        DisplayCode = ((string)block["displayCode"] ?? code).Trim(),
                        Title = ((string)block["title"] ?? code).Trim(),
                        BlockName = mainName,
                        LeftBlockName = leftName,
                        RightBlockName = rightName,
                        Layer = ((string)block["layer"] ?? DefaultLayer).Trim()
                    };
                    return true;
                }
            }

            return false;
        }
    }
}
