/*
 * String names for stored records and their fields. The record keys name entries in the
 * named-object dictionary or an entity's extension dictionary. The field names are text labels
 * stored in front of each value. PK_DOCSTATE, PK_MEASURED and their fields match the literals that
 * DocStateStorage and MeasuredStorage write, so renaming a constant stops it matching data already
 * saved in drawings.
 */
namespace Cad
{
    internal static class StorageKeys
    {
        public const string AxisRecordKey = "PK_AXIS";
        public const string AxisHistoryKey = "PK_AXIS_HISTORY";
        public const string MeasuredRecordKey = "PK_MEASURED";
        public const string DocStateRecordKey = "PK_DOCSTATE";
        public const string AxisTypeName = "AXIS";
        public const string AxisDirSignField = "AxisDirSign";
        public const string AxisKindField = "AxisKind";
        public const string AxisNameField = "AxisName";
        public const string AxisRoadCategoryField = "AxisRoadCategory";
        public const string AxisHandleField = "AxisHandle";
        public const string AxisUidField = "AxisUid";
        public const string AxisLetterField = "AxisLetter";
        public const string AxisRoadNameField = "AxisRoadName";
        public const string AxisParentUidField = "AxisParentUid";
        public const string AxisTrafficModeField = "AxisTrafficMode";
        public const string AxisTrafficDirectionField = "AxisTrafficDirection";
        public const string ModeField = "Mode";
        public const string StepField = "Step";
        public const string BlockHandleField = "BlockHandle";
        public const string AttrTagField = "AttrTag";
        public const string CurrentAxisHandleField = "CurrentAxisHandle";
        public const string AxisStartXField = "AxisStartX";
        public const string AxisStartYField = "AxisStartY";
        public const string AxisEndXField = "AxisEndX";
        public const string AxisEndYField = "AxisEndY";
    }
}
