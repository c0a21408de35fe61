/*
 * Wraps an axis record together with the parent axis found for it when the graph was built. The
 * parent stays null when no axis matched the parent uid, which HasResolvedParent reports.
 */
namespace StationingPlugin
{
    /// <summary>
    /// Добавочная ось, привязанная к AxisUid главной или дополнительной оси.
    /// </summary>
    public sealed class DependentAdditionalAxis : RoadAxisBase
    {
        RoadAxisBase _parent;

        public DependentAdditionalAxis(AxisStorage.AxisInfo info, RoadAxisBase parent)
            : base(info)
        {
            Parent = parent;
        }

        public RoadAxisBase Parent
        {
            get { return _parent; }
            private set { _parent = value; }
        }

        public bool HasResolvedParent
        {
            get { return Parent != null; }
        }
    }
}
