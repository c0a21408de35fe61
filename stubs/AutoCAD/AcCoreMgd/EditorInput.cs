// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.EditorInput): the command line. Prompts are answered from
// the text lines of Editor.Input (the host example's standard input, or a test's reader); messages go to Editor.Output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public sealed class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public sealed class KeywordCollection : IEnumerable<Keyword>
    {
        readonly List<Keyword> _items = new List<Keyword>();
        public string Default { get; set; }
        public int Count => _items.Count;
        public void Add(string globalName) => _items.Add(new Keyword(globalName, globalName, globalName));
        public void Add(string globalName, string localName) => _items.Add(new Keyword(globalName, localName, localName));
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public void Clear() => _items.Clear();
        public string GetDisplayString(bool showNoDefault) => string.Join("/", _items.Select(k => k.DisplayName));

        internal Keyword Match(string text)
        {
            return _items.FirstOrDefault(k => string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase))
                ?? _items.FirstOrDefault(k => k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
        public bool AppendKeywordsToMessage { get; set; } = true;
        /// <summary>
        /// Each global keyword is added with itself as its local name, and the message is kept
        /// whole; AutoCAD instead takes the local names from the bracketed list in the message.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var k in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        /// <summary>
        /// BasePoint, UseBasePoint and UseDashedLine are stored, but GetPoint never reads them, so
        /// no rubber-band line is drawn from the base point as AutoCAD would draw.
        /// </summary>
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type type, bool exact)> Allowed = new List<(Type, bool)>();
        internal string RejectMessage = "";
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// No check is made here, unlike AutoCAD, which throws if SetRejectMessage was not called
        /// before AddAllowedClass.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
    }

    public sealed class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string message, string globalKeywords) : base(message) { SetMessageAndKeywords(message, globalKeywords); }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects: ";
        /// <summary>
        /// GetSelection never reads SingleOnly and takes a line of handles of any count, unlike
        /// AutoCAD, which ends selection after one pick when this is set.
        /// </summary>
        public bool SingleOnly { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value) : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string text, ObjectId id, Point3d picked) : base(status, text) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string text, int value) : base(status, text) { Value = value; }
        public int Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
        public double Value { get; }
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, "") { Value = value; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        /// <summary>Where prompts are answered from, one line an answer (the host example sets its standard input).</summary>
        public static TextReader Input { get; set; }
        /// <summary>Where the command line is written.</summary>
        public static TextWriter Output { get; set; }
        /// <summary>How many prompts were cancelled so far; the host compares it around a command.</summary>
        public static int CancelCount { get; private set; }

        readonly Document _document;
        internal Editor(Document document) { _document = document; }

        public Document Document => _document;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        static TextWriter Out => Output ?? Console.Out;

        public void WriteMessage(string message) { Out.Write(message); Out.Flush(); }
        public void WriteMessage(string message, params object[] parameter) => WriteMessage(string.Format(message, parameter));
        /// <summary>
        /// Empty in this stub, whereas AutoCAD regenerates the drawing display.
        /// </summary>
        public void Regen() { }

        /// <summary>Shows the prompt and reads the answer: null for end of input or "*cancel*", "" for Enter.</summary>
        string Ask(PromptOptions options, string fallback)
        {
            string message = options?.Message ?? fallback;
            if (options != null && options.Keywords.Count > 0 && options.AppendKeywordsToMessage && !message.Contains("["))
                message += " [" + options.Keywords.GetDisplayString(true) + "]";
            WriteMessage(message);
            string line = (Input ?? Console.In).ReadLine();
            Out.Write(line ?? "");
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase)) { CancelCount++; return null; }
            return line.Trim();
        }

        static PromptStatus? Common(PromptOptions options, string line, out string keyword)
        {
            keyword = null;
            if (line == null) return PromptStatus.Cancel;
            if (line.Length == 0)
            {
                if (options != null && !string.IsNullOrEmpty(options.Keywords.Default)) { keyword = options.Keywords.Default; return PromptStatus.Keyword; }
                return PromptStatus.None;
            }
            var k = options?.Keywords.Match(line);
            if (k != null) { keyword = k.GlobalName; return PromptStatus.Keyword; }
            return null;
        }

        static bool TryParsePoint(string line, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = line.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options, "");
                var status = Common(options, line, out var keyword);
                if (status != null) return new PromptPointResult(status.Value, keyword, Point3d.Origin);
                if (TryParsePoint(line, out var point)) return new PromptPointResult(PromptStatus.OK, "", point);
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        ObjectId ParseHandle(string text)
        {
            try { return _document.Database.GetObjectId(false, new Handle(Convert.ToInt64(text, 16)), 0); }
            catch (Exception) { return ObjectId.Null; }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options, "");
                var status = Common(options, line, out var keyword);
                if (status != null) return new PromptEntityResult(status.Value, keyword, ObjectId.Null, Point3d.Origin);
                var id = ParseHandle(line.Split(' ')[0]);
                var entity = id.IsNull || id.IsErased ? null : id.Target as Entity;
                if (entity == null || entity.OwnerId.Target is not BlockTableRecord) { WriteMessage("\n*Invalid selection*"); continue; }
                var type = entity.GetType();
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.exact ? a.type == type : a.type.IsAssignableFrom(type)))
                {
                    WriteMessage(options.RejectMessage);
                    continue;
                }
                Point3d picked;
                // The entity is named by its hexadecimal handle rather than clicked, so the picked
                // point is the curve's start or the extents' minimum corner, not where a user
                // clicked as in AutoCAD.
                try { picked = entity is Curve c ? c.StartPoint : entity.GeometricExtents.MinPoint; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { picked = Point3d.Origin; }
                return new PromptEntityResult(PromptStatus.OK, "", id, picked);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            WriteMessage("\n" + options.MessageForAdding);
            string line = (Input ?? Console.In).ReadLine();
            Out.Write(line ?? "");
            if (line == null || line.Trim() == "*cancel*") { CancelCount++; return new PromptSelectionResult(PromptStatus.Cancel, null); }
            var ids = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseHandle).Where(id => !id.IsNull && !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string line = Ask(options, "");
                if (line == "" && options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue);
                var status = Common(options, line, out var keyword);
                if (status != null) return new PromptIntegerResult(status.Value, keyword, 0);
                if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                    && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0) && v >= options.LowerLimit && v <= options.UpperLimit)
                    return new PromptIntegerResult(PromptStatus.OK, "", v);
                WriteMessage("\nRequires a valid integer.");
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Ask(options, "");
                if (line == "" && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                var status = Common(options, line, out var keyword);
                if (status != null) return new PromptDoubleResult(status.Value, keyword, 0);
                if (double.TryParse(line.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0))
                    return new PromptDoubleResult(PromptStatus.OK, "", v);
                WriteMessage("\nRequires a valid number.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            WriteMessage(options.Message);
            string line = (Input ?? Console.In).ReadLine();
            Out.Write(line ?? "");
            if (line == null || line.Trim() == "*cancel*") { CancelCount++; return new PromptResult(PromptStatus.Cancel, ""); }
            if (line.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Split(' ')[0]);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var options = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) options.Keywords.Add(k);
            return GetKeywords(options);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string line = Ask(options, "");
                var status = Common(options, line, out var keyword);
                if (status == PromptStatus.Keyword) return new PromptResult(PromptStatus.OK, keyword);
                if (status == PromptStatus.None && options.AllowNone) return new PromptResult(PromptStatus.None, "");
                if (status == PromptStatus.Cancel) return new PromptResult(PromptStatus.Cancel, "");
                WriteMessage("\nInvalid option keyword.");
            }
        }
    }
}
