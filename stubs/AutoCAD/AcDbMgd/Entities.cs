// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): entities with their geometry
// (curves as straight segments, block references with attributes, texts); only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Entities whose geometry is reduced to point lists. Curves are polylines of straight segments
    /// whose parameter counts segments, extents come from those points, and block references gather
    /// the extents of their definition's entities.
    /// </summary>
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidExtents);
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
        public int ColorIndex { get; set; } = 256;
        public string Linetype { get; set; } = "ByLayer";
        public bool Visible { get; set; } = true;
        public ObjectId BlockId => OwnerId;
        public string BlockName => (OwnerId.Target as BlockTableRecord)?.Name ?? "";

        internal virtual IEnumerable<Point3d> ExtentPoints => Enumerable.Empty<Point3d>();
        public virtual Extents3d GeometricExtents => Extents3d.Of(ExtentPoints);
        /// <summary>
        /// The host transforms every entity; in this stub, entities that do not override this,
        /// MText included, ignore the matrix.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }
        public void RecordGraphicsModified(bool setModified) { }
        /// <summary>
        /// The host copies the database's current layer, color and other defaults onto the entity;
        /// these overloads change nothing, so Layer stays "0".
        /// </summary>
        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database db) { }
        public void Draw() { }
    }

    /// <summary>A curve made of straight segments through its points; parameters count segments.</summary>
    public abstract class Curve : Entity
    {
        internal abstract List<Point3d> PathPoints { get; }
        internal override IEnumerable<Point3d> ExtentPoints => PathPoints;

        IEnumerable<(Point3d a, Point3d b, int i)> Segments
        {
            get { var p = PathPoints; for (int i = 0; i + 1 < p.Count; i++) yield return (p[i], p[i + 1], i); }
        }

        public virtual bool Closed { get; set; }
        public Point3d StartPoint => PathPoints.Count == 0 ? Point3d.Origin : PathPoints[0];
        public Point3d EndPoint => PathPoints.Count == 0 ? Point3d.Origin : PathPoints[PathPoints.Count - 1];
        public double EndParam => Math.Max(0, PathPoints.Count - 1);
        public double Length => Segments.Sum(s => s.a.DistanceTo(s.b));

        static double Project(Point3d a, Point3d b, Point3d p, bool clamp)
        {
            var ab = b - a; double len2 = ab.DotProduct(ab);
            if (len2 == 0) return 0;
            double t = (p - a).DotProduct(ab) / len2;
            return clamp ? Math.Max(0, Math.Min(1, t)) : t;
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => GetPointAtParameter(ParameterOf(givenPoint, extend));
        /// <summary>
        /// The direction is ignored and the point is projected straight onto the curve, unlike the
        /// host, which projects along the given direction.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => GetClosestPointTo(givenPoint, extend);

        double ParameterOf(Point3d p, bool extend)
        {
            var segs = Segments.ToList();
            if (segs.Count == 0) return 0;
            double best = double.MaxValue, bestParam = 0;
            foreach (var s in segs)
            {
                bool clampEnd = !(extend && (s.i == 0 || s.i == segs.Count - 1));
                double t = Project(s.a, s.b, p, clampEnd);
                if (extend && s.i == 0 && segs.Count > 1) t = Math.Min(t, 1);
                if (extend && s.i == segs.Count - 1 && segs.Count > 1) t = Math.Max(t, 0);
                var q = s.a + (s.b - s.a) * t;
                double d = q.DistanceTo(p);
                if (d < best - 1e-12) { best = d; bestParam = s.i + t; }
            }
            return bestParam;
        }

        public virtual double GetParameterAtPoint(Point3d point) => ParameterOf(point, false);
        public virtual double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(ParameterOf(point, false));

        public virtual Point3d GetPointAtParameter(double value)
        {
            var p = PathPoints;
            if (p.Count == 0) return Point3d.Origin;
            if (p.Count == 1) return p[0];
            int i = (int)Math.Floor(value);
            if (i < 0) i = 0;
            if (i > p.Count - 2) i = p.Count - 2;
            return p[i] + (p[i + 1] - p[i]) * (value - i);
        }

        public virtual double GetDistanceAtParameter(double value)
        {
            double d = 0;
            foreach (var s in Segments)
            {
                double segLen = s.a.DistanceTo(s.b);
                if (value <= s.i + 1) return d + segLen * Math.Max(0, value - s.i);
                d += segLen;
            }
            return d;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            double d = 0;
            foreach (var s in Segments)
            {
                double segLen = s.a.DistanceTo(s.b);
                if (dist <= d + segLen) return s.i + (segLen == 0 ? 0 : (dist - d) / segLen);
                d += segLen;
            }
            return EndParam;
        }

        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

        public virtual Vector3d GetFirstDerivative(double parameter)
        {
            var p = PathPoints;
            if (p.Count < 2) return new Vector3d(0, 0, 0);
            int i = Math.Max(0, Math.Min(p.Count - 2, (int)Math.Floor(parameter)));
            return p[i + 1] - p[i];
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
    }

    public sealed class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { Start = start; End = end; }
        Point3d Start, End;
        internal override List<Point3d> PathPoints => new List<Point3d> { Start, End };
        public new Point3d StartPoint { get => Start; set => Start = value; }
        public new Point3d EndPoint { get => End; set => End = value; }
        public double Angle => Math.Atan2(End.Y - Start.Y, End.X - Start.X) < 0 ? Math.Atan2(End.Y - Start.Y, End.X - Start.X) + 2 * Math.PI : Math.Atan2(End.Y - Start.Y, End.X - Start.X);
        public Vector3d Delta => End - Start;
        public override void TransformBy(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
    }

    public sealed class Polyline : Curve
    {
        sealed class Vertex { public Point2d Point; public double Bulge; }
        List<Vertex> _vertices = new List<Vertex>();
        protected override void CopyCollections() => _vertices = _vertices.Select(v => new Vertex { Point = v.Point, Bulge = v.Bulge }).ToList();

        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => _vertices.Count;

        internal override List<Point3d> PathPoints
        {
            get
            {
                var pts = _vertices.Select(v => new Point3d(v.Point.X, v.Point.Y, Elevation)).ToList();
                if (Closed && pts.Count > 1) pts.Add(pts[0]);
                return pts;
            }
        }

        /// <summary>
        /// Both widths are dropped, and the bulge is stored but never used for geometry, so arc
        /// segments act as straight chords where the host would follow the arc.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge });
        public void RemoveVertexAt(int index) => _vertices.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => _vertices[index].Point;
        public Point3d GetPoint3dAt(int index) => new Point3d(_vertices[index].Point.X, _vertices[index].Point.Y, Elevation);
        public void SetPointAt(int index, Point2d pt) => _vertices[index].Point = pt;
        public void SetBulgeAt(int index, double bulge) => _vertices[index].Bulge = bulge;

        public override void TransformBy(Matrix3d m)
        {
            foreach (var v in _vertices) { var p = new Point3d(v.Point.X, v.Point.Y, Elevation).TransformBy(m); v.Point = new Point2d(p.X, p.Y); }
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>Width estimate: the host measures glyphs; here each character is 0.8 of the height wide.</summary>
        internal double Width => (TextString ?? "").Length * Height * 0.8 * WidthFactor;

        double AlignShift => HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? 0.5
            : HorizontalMode == TextHorizontalMode.TextRight ? 1.0 : 0.0;

        /// <summary>
        /// The database argument is ignored and only the horizontal mode is applied; the host also
        /// applies the vertical mode and computes fit and aligned text differently.
        /// </summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            if (IsDefaultAlignment) return;
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
            Position = AlignmentPoint - dir * (Width * AlignShift);
        }

        internal override IEnumerable<Point3d> ExtentPoints
        {
            get
            {
                var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
                var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
                var origin = IsDefaultAlignment ? Position : AlignmentPoint - dir * (Width * AlignShift);
                return new[] { origin, origin + dir * Width, origin + up * Height, origin + dir * Width + up * Height };
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Rotation = Math.Atan2(dir.Y, dir.X);
        }
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => Contents;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        /// <summary>
        /// A rough box from the character count; Width and Attachment have no effect here.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints => new[] { Location, Location + new Vector3d(Contents.Length * TextHeight * 0.8, -TextHeight, 0) };
        public override void TransformBy(Matrix3d m) => Location = Location.TransformBy(m);
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        /// <summary>
        /// Always false here; the host reports whether the attribute is constant.
        /// </summary>
        public bool IsConstant => false;
    }

    public sealed class AttributeCollection : IEnumerable
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        IEnumerable<ObjectId> Ids => _owner.AttributeHandles.Select(h => new ObjectId(_owner.Database, h)).Where(id => id.IsValid && !id.IsErased);
        public int Count => Ids.Count();
        public ObjectId this[int index] => Ids.ElementAt(index);
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = _owner.Database.Add(attribute, _owner.ObjectId);
            _owner.AttributeHandles.Add(id.Handle.Value);
            return id;
        }
        public IEnumerator GetEnumerator() => Ids.ToList().GetEnumerator();
    }

    public class BlockReference : Entity
    {
        internal List<long> AttributeHandles = new List<long>();
        protected override void CopyCollections() => AttributeHandles = AttributeHandles.ToList();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        /// <summary>
        /// Dynamic blocks are never reported, so DynamicBlockTableRecord is the block itself and
        /// AnonymousBlockTableRecord is null.
        /// </summary>
        public bool IsDynamicBlock => false;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>
        /// Only the X scale factor and a rotation about the Z axis are used; the host builds the
        /// transform from all three scale factors and the Normal.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);

        internal override IEnumerable<Point3d> ExtentPoints
        {
            get
            {
                var def = BlockTableRecord.Target as BlockTableRecord;
                if (def == null) return Enumerable.Empty<Point3d>();
                var m = BlockTransform;
                var pts = new List<Point3d>();
                foreach (var e in def.Entities.OfType<Entity>())
                {
                    if (e is AttributeDefinition) continue;
                    try { pts.AddRange(new[] { e.GeometricExtents.MinPoint, e.GeometricExtents.MaxPoint }.Select(p => p.TransformBy(m))); }
                    catch (AcRx.Exception) { }
                }
                return pts;
            }
        }

        /// <summary>
        /// Only position, rotation and attributes are moved; ScaleFactors are left unchanged even
        /// under a scaling matrix, where the host would scale them.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Position = Position.TransformBy(m);
            Rotation = Math.Atan2(dir.Y, dir.X);
            if (Rotation < 0) Rotation += 2 * Math.PI;
            foreach (ObjectId id in AttributeCollection) ((Entity)id.Target).TransformBy(m);
        }

        internal override void CloneOwnedFrom(DBObject original)
        {
            base.CloneOwnedFrom(original);
            AttributeHandles = new List<long>();
            foreach (ObjectId id in ((BlockReference)original).AttributeCollection)
            {
                var copy = (AttributeReference)id.Target.CopyState();
                copy.Detach();
                AttributeCollection.AppendAttribute(copy);
                copy.CloneOwnedFrom(id.Target);
                Database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(copy, true);
            }
        }
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored. The circle is drawn as 32 chords through 33 points, so Length is
        /// the chord perimeter, a little below 2πr, and a parameter counts chords rather than
        /// radians as in the host.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override List<Point3d> PathPoints =>
            Enumerable.Range(0, 33).Select(i => Center + new Vector3d(Math.Cos(i * Math.PI / 16), Math.Sin(i * Math.PI / 16), 0) * Radius).ToList();
        /// <summary>
        /// Only the centre moves, so a scaling matrix leaves Radius as it was, unlike the host.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Center = Center.TransformBy(m);
    }
}
