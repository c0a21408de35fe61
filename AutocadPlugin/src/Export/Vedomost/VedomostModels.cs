/*
 * Models for building the sign schedule export. SignRowDto carries one sign's values, and
 * PicketBlock groups such rows under a PicketKey together with their row keys and a line count.
 * BlockLine holds the cell values and merge counts of one output line. PreparedBlock pairs a block
 * with its lines and shared size and shield text. The constructors replace null strings with ""
 * and null lists with empty lists, so readers need no null checks on those members.
 */
using System.Collections.Generic;

namespace AutocadPlugin.Export.Vedomost
{
    public sealed class SignRowDto
    {
        public bool IsMaster { get; set; }
        public string PostGroupId { get; set; }
        public string Code { get; set; }
        public string Size { get; set; }
        public string ShieldSize { get; set; }
        public SignSide Side { get; set; }
        public string PostType { get; set; }
        public int PostCount { get; set; }
        public string FoundationType { get; set; }
        public string OtherSupport { get; set; }
        public string PicketText { get; set; }
        public string PicketNote { get; set; }
        public string Note { get; set; }
        public string AxisHandle { get; set; }
        public string AxisUid { get; set; }
        public string AxisKind { get; set; }
        public string RoadName { get; set; }
        public bool WithoutSchedule { get; set; }

        public bool IsCompositeApp { get; set; }

        public double PicketValue { get; set; }
    }

    public sealed class PicketBlock
    {
        public PicketKey Key { get; private set; }
        public string Note { get; private set; }

        public bool IsRampBlock { get; private set; }

        public string AxisHandle { get; private set; }

        public string RoadName { get; private set; }

        public List<SignRowDto> Signs { get; private set; }
        public List<RowKey> RowKeysInBlock { get; private set; }
        public int TotalLines { get; private set; }

        /// <summary>
        /// Shorthand for a non-ramp block: isRampBlock is false, and axisHandle and roadName are
        /// both "".
        /// </summary>
        public PicketBlock(PicketKey key, string note, List<SignRowDto> signs,
            List<RowKey> rowKeys, int totalLines)
            : this(key, note, isRampBlock: false, axisHandle: "", signs: signs,
                   rowKeys: rowKeys, totalLines: totalLines)
        {
        }

        /// <summary>
        /// Passes roadName as "" to the full constructor.
        /// </summary>
        public PicketBlock(PicketKey key, string note, bool isRampBlock,
            string axisHandle, List<SignRowDto> signs,
            List<RowKey> rowKeys, int totalLines)
            : this(key, note, isRampBlock, axisHandle, "", signs, rowKeys, totalLines)
        {
        }

        /// <summary>
        /// Key is stored unchanged; every other reference is normalised here, and the setters are
        /// private, so those properties are never null after construction.
        /// </summary>
        public PicketBlock(PicketKey key, string note, bool isRampBlock,
            string axisHandle, string roadName,
            List<SignRowDto> signs, List<RowKey> rowKeys, int totalLines)
        {
            Key = key;
            Note = note ?? "";
            IsRampBlock = isRampBlock;
            AxisHandle = axisHandle ?? "";
            RoadName = roadName ?? "";
            Signs = signs ?? new List<SignRowDto>();
            RowKeysInBlock = rowKeys ?? new List<RowKey>();
            TotalLines = totalLines;
        }
    }

    public sealed class BlockLine
    {
        /// <summary>
        /// Created once with a private setter, so callers fill the dictionary in place rather than
        /// replace it; the caller chooses the int keys.
        /// </summary>
        public Dictionary<int, string> CategoryCells { get; private set; } = new Dictionary<int, string>();

        public int IndexInBlock { get; set; }

        public string PicketCell { get; set; }

        public int PicketCellMergeRows { get; set; }

        public bool SuppressRightCells { get; set; }

        public string SizeCell { get; set; }
        public string ShieldCell { get; set; }
        public string FoundationCell { get; set; }

        public string PostTypeCell { get; set; }

        /// <summary>
        /// Nullable, so a line can carry no post count at all, which is distinct from a count of
        /// zero.
        /// </summary>
        public int? PostCountCell { get; set; }

        public string OtherSupportCell { get; set; }

        public int PostInfoMergeRows { get; set; }
        public bool IsCompositeAppLine { get; set; }

        /// <summary>
        /// Nullable: null marks a line with no index set.
        /// </summary>
        public int? AssignedRowKeyIndex { get; set; }
    }

    public sealed class PreparedBlock
    {
        public PicketBlock Block { get; private set; }
        public List<BlockLine> Lines { get; private set; }
        public string MultiLineSize { get; private set; }
        public string MultiLineShield { get; private set; }

        /// <summary>
        /// A null multiSize or multiShield becomes ""; block and lines are stored as passed.
        /// </summary>
        public PreparedBlock(
            PicketBlock block, List<BlockLine> lines,
            string multiSize, string multiShield)
        {
            Block = block;
            Lines = lines;
            MultiLineSize = multiSize ?? "";
            MultiLineShield = multiShield ?? "";
        }
    }
}
