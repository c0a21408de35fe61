/*
 * Holds the sign domain types and two sets of rules over sign codes. SignData is a mutable record
 * of one placed sign: its code, picket position, axis binding, post and foundation data, and
 * layout placement, with its dependent signs listed as SlaveSpec entries. LastDefaults keeps a few
 * values shared by the whole process. SignCustomContentRules reduces a code or block name to a
 * public code and checks it against a fixed set. SignTrafficOrientation maps any string to one of
 * three canonical constants. SignHierarchyRow describes one row for listing a master sign and its
 * dependents.
 */
using System;
using System.Collections.Generic;

namespace AutocadPlugin.Domain
{
    /// <summary>
    /// Static mutable values shared by every caller in the process, not held per document; Size
    /// starts as "II" and PostCount as 1, and the others start empty.
    /// </summary>
    public static class LastDefaults
    {
        public static string Size { get; set; } = "II";
        public static string PostType { get; set; } = "";
        public static int PostCount { get; set; } = 1;
        public static string FoundationType { get; set; } = "";
        public static string Note { get; set; } = "";
    }

    /// <summary>
    /// Plain mutable record with no validation; Slaves has no initializer, so it stays null until a
    /// caller assigns a list.
    /// </summary>
    public class SignData
    {
        public string Code;             // 6.1 / 6.1.1 / 6.1.2 / 1.31
        public string Category;
        public string RoadCategory;
        public string WindZone;
        public string Size;
        public string ShieldSize;
        public string Note;
        /// <summary>
        /// Numeric picket position; SignReader sorts on it only after the additional-rank and
        /// suffix keys, and before PicketText.
        /// </summary>
        public double PicketValue;
        public string PicketText;
        public string PicketNote;
        public string Side;
        public string AxisHandle;       // handle базовой оси
        public string AxisName;         // название оси
        public string AxisUid;
        public string AxisKind;         // CORE / RAMP / HANDLING / ADDITIONAL
        public bool NoteAuto;
        public bool PicketNoteAuto;
        public bool WithoutSchedule;
        public string TrafficOrientation;
        public bool HasCustomTrafficMarkerAngle;
        public double CustomTrafficMarkerAngleOffset;

        public string PostType;
        public int    PostCount;
        public string FoundationType;
        public string OtherSupport;
        public string PostGroupId;
        /// <summary>
        /// SignReader.ReadMasterSigns keeps only records with this flag set.
        /// </summary>
        public bool   IsMaster;

        public string            LayoutElementId;
        public string            LayoutParentElementId;
        public string            LayoutPlacement;
        public bool              HasLayoutAnchor;
        public double            LayoutAnchorX;
        public double            LayoutAnchorY;
        public double            LayoutAnchorZ;
        public List<SlaveSpec>   Slaves;
    }

    public class SlaveSpec
    {
        public int    OrderIndex;
        public string Code;
        public string Size;
        public string ShieldSize;
        public string ElementId;
        public string ParentElementId;
        public string Placement;
    }

    public static class SignCustomContentRules
    {
        /// <summary>
        /// Case-insensitive set of codes in public form; inputs are reduced by GetPublicCode before
        /// lookup, so raw block names must not be added here.
        /// </summary>
        private static readonly HashSet<string> SupportedCodes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "1.13", "1.14", "3.4", "3.11", "3.12", "3.13", "3.14", "3.15", "3.16",
                "4.7", "4.8", "5.8.3", "5.8.3a", "5.8.4a", "5.8.7", "5.11.2",
                "5.18", "5.22", "5.24", "5.26", "5.27", "5.28", "5.29.1",
                "5.29.2", "6.3", "6.15", "6.16", "7.1.1", "7.1.2", "7.1.3",
                "7.1.4", "7.2.1", "7.2.2", "7.2.5", "7.2.6", "7.5.3", "7.5.4",
                "7.5.5", "7.5.6", "7.5.7", "7.9", "7.11", "7.19"
            };

        /// <summary>
        /// Null, blank, or names that reduce to nothing return false.
        /// </summary>
        public static bool SupportsCustomContent(string codeOrBlockName)
        {
            string code = GetPublicCode(codeOrBlockName);
            return !string.IsNullOrWhiteSpace(code) && SupportedCodes.Contains(code);
        }

        /// <summary>
        /// Returns a new sorted copy each call, so callers may change it without touching the set;
        /// the sort is ordinal and case-insensitive, so "5.11.2" comes before "5.8.3" because '1'
        /// sorts before '8'.
        /// </summary>
        public static string[] GetSupportedCodes()
        {
            var result = new string[SupportedCodes.Count];
            SupportedCodes.CopyTo(result);
            Array.Sort(result, StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Example: "5.18__v2.dwg" loses ".dwg", then everything from "__", giving "5.18"; "3.4
        /// text" keeps only "3.4" from the cut at the first space.
        /// </summary>
        internal static string GetPublicCode(string codeOrBlockName)
        {
            if (string.IsNullOrWhiteSpace(codeOrBlockName))
                return null;

            // Non-breaking spaces become ordinary spaces so that the cut at the first space also
            // catches them.
            string value = codeOrBlockName.Replace('\u00A0', ' ').Trim();
            int space = value.IndexOf(' ');
            if (space > 0)
                value = value.Substring(0, space);
            if (value.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                value = System.IO.Path.GetFileNameWithoutExtension(value);
            int suffixSeparator = value.IndexOf("__", StringComparison.Ordinal);
            // The check needs a position greater than zero, so a value that starts with "__" is
            // kept whole.
            if (suffixSeparator > 0)
                value = value.Substring(0, suffixSeparator);
            // The trailing letter in the literal is rewritten to the Latin a used in entries such
            // as "5.8.3a", so both spellings match the set.
            if (value.EndsWith("а", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - 1) + "a";
            return value.Trim();
        }
    }

    public static class SignTrafficOrientation
    {
        public const string FaceFlow = "FACE_FLOW";
        public const string BackFlow = "BACK_FLOW";
        public const string UserDefined = "USER_DEFINED";

        /// <summary>
        /// Matching is case-insensitive, and the result is always one of the three constants; null,
        /// empty or unknown values fall back to FaceFlow.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.Equals(value, BackFlow, StringComparison.OrdinalIgnoreCase))
                return BackFlow;
            if (string.Equals(value, UserDefined, StringComparison.OrdinalIgnoreCase))
                return UserDefined;
            return FaceFlow;
        }
    }

    /// <summary>
    /// Row for listing a master sign and its dependent signs, carrying display order, indent level
    /// and the move-up and move-down flags.
    /// </summary>
    public sealed class SignHierarchyRow
    {
        public bool    IsMaster;
        public bool    IsDependent;
        public int     DisplayOrder;
        public int     IndentLevel;
        public string  ElementId;
        public string  Code;
        public string  Size;
        public string  ShieldSize;
        public string  ParentElementId;
        public string  Placement;
        public SlaveSpec Slave;
        public bool    CanMoveUp;
        public bool    CanMoveDown;
    }
}
