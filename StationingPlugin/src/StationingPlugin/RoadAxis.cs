using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace StationingPlugin
{
    /// <summary>
    /// An axis in the axis dependency graph, built from its PK_AXIS record.
    /// </summary>
    public abstract class RoadAxisBase
    {
        protected RoadAxisBase(AxisStorage.AxisInfo info)
        {
            Info = info;
        }

        public AxisStorage.AxisInfo Info { get; }
        public string Uid => Info.Uid;
        public ObjectId AxisId => Info.AxisId;
        public string ParentUid => Info.ParentUid;
    }

    /// <summary>
    /// The main axis (kind MAIN) with the dependent axes attached to it.
    /// </summary>
    public class MainRoadAxis : RoadAxisBase
    {
        readonly List<DependentAdditionalAxis> _dependents = new List<DependentAdditionalAxis>();

        public MainRoadAxis(AxisStorage.AxisInfo info) : base(info) { }

        public void AddDependent(DependentAdditionalAxis dependent) => _dependents.Add(dependent);
    }

    /// <summary>
    /// An independent axis (kind ADDITIONAL, "Независимая ось") with the dependent axes attached to it.
    /// </summary>
    public class IndependentSecondaryAxis : RoadAxisBase
    {
        readonly List<DependentAdditionalAxis> _dependents = new List<DependentAdditionalAxis>();

        public IndependentSecondaryAxis(AxisStorage.AxisInfo info) : base(info) { }

        public void AddDependent(DependentAdditionalAxis dependent) => _dependents.Add(dependent);
    }
}
