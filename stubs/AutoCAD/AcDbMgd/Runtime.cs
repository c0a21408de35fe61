// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.Runtime and .Colors): only the members this project calls.
using System;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AcCoreMgd")]

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>
    /// Only the statuses used here, numbered in order from zero, while the host's enumeration has
    /// many more members with other numeric values.
    /// </summary>
    public enum ErrorStatus { OK = 0, InvalidInput, WasErased, NullObjectId, KeyNotFound, NotOpenForWrite, InvalidExtents, DuplicateKey, FileNotFound, NotApplicable, WasNotifying, WasOpenForWrite }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByAci = 195, None = 200 }

    public sealed class Color
    {
        Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index);
        public override string ToString() => ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString();
    }
}
