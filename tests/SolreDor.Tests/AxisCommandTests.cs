using System.Linq;
using AutocadPlugin.Commands;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StationingPlugin;
using Xunit;

namespace SolreDor.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, since they share the loaded host, the static
    /// Drawing.OnDialog and other static plug-in state.
    /// </summary>
    [Collection("process-wide state")]
    public class AxisCommandTests
    {
        readonly Drawing _d = new Drawing();
        readonly ObjectId _main;

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a fresh drawing whose
        /// main axis is already set. The first answer is a Line, which the command refuses before
        /// it takes the polyline; the first test checks that refusal.
        /// </summary>
        public AxisCommandTests()
        {
            AcadHost.Host.Load(typeof(AxisCommands).Assembly.Location);
            _main = _d.AddPolyline(0, 0, 100, 0);
            var line = Line();
            _d.Answer(line.Handle.ToString(), _main.Handle.ToString(), "1,0", "А-1", "II", "Одностороннее", "95,0");
            AxisCommands.SetAxis(AxisStorage.KindMain);
        }

        ObjectId Line()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var id = _d.Append(tr, new Line(new Point3d(0, -50, 0), new Point3d(10, -50, 0)));
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Gives null when the entity carries no axis record, as after Удалить.
        /// </summary>
        AxisStorage.AxisInfo Info(ObjectId id)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                AxisStorage.TryReadAxisInfo(id, tr, out var info);
                return info;
            }
        }

        [Fact]
        public void RS_AXIS_MAIN_marks_the_current_main_axis_and_stations_signs_on_it()
        {
            Assert.Contains("Ошибка: выбери 2D полилинию.", _d.Output.ToString());
            var info = Info(_main);
            // The roman category "II" is stored as "2", and "Одностороннее" as ONE_WAY.
            Assert.Equal(new[] { "MAIN", "А-1", "2", "ONE_WAY", "TO_END" }, new[] { info.Kind, info.RoadName, info.RoadCategory, info.TrafficMode, info.TrafficDirection });
            Assert.Equal(1, info.DirSign);
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                Assert.True(DocStateStorage.TryGetCurrentAxis(_d.Db, tr, out var current));
                Assert.Equal(_main, current);
            }
            // The sign is placed 40 along an axis that starts at 0,0, so its picket reads ПК0+40.
            _d.Answer("40,5", "40,15");
            SignCommands.PlaceCode("2.1");
            Assert.Contains("[RS] Знак 2.1 установлен: ПК0+40", _d.Output.ToString());
            // A point left of the axis heading +X: the same side as the stationing gave the sign.
            Assert.Equal("L", AxisService.ComputeSide(_d.Db, _main, new Point3d(40, 15, 0)));
            Assert.Equal("L", Data(Blocks().Single()).Side);

            // Marking a second main axis turns the previous main axis into a secondary one.
            var second = _d.AddPolyline(0, 30, 50, 30);
            _d.Answer(second.Handle.ToString(), "0,30", "Б-2", "", "");
            AxisCommands.SetAxis(AxisStorage.KindMain);
            Assert.Equal("MAIN", Info(second).Kind);
            Assert.Equal("SECONDARY", Info(_main).Kind);

            // A blank category answer keeps the stored "1R" instead of clearing it.
            foreach (var category in new[] { "1R", "" })
            {
                _d.Answer(second.Handle.ToString(), "0,30", "Б-2", category, "");
                AxisCommands.SetAxis(AxisStorage.KindMain);
                Assert.Equal("1R", Info(second).RoadCategory);
            }
        }

        [Fact]
        public void RS_AXIS_SECONDARY_and_ADDITIONAL_name_their_axes_and_MANAGE_removes_one()
        {
            // With blank answers, the first secondary axis is named "1" and its parent is the main
            // axis.
            var branch = _d.AddPolyline(50, 0, 50, -40);
            _d.Answer(branch.Handle.ToString(), "50,0", "", "", "");
            AxisCommands.SetAxis(AxisStorage.KindSecondary);
            var secondary = Info(branch);
            Assert.Equal(new[] { "SECONDARY", "1", Info(_main).Uid }, new[] { secondary.Kind, secondary.Name, secondary.ParentUid });

            var other = _d.AddPolyline(0, 60, 80, 60);
            _d.Answer(other.Handle.ToString(), "0,60", "В-3", "", "");
            AxisCommands.SetAxis(AxisStorage.KindAdditional);
            Assert.Equal(new[] { "ADDITIONAL", "a" }, new[] { Info(other).Kind, Info(other).Letter });

            // Neither the axis itself nor a secondary axis is accepted as a parent. The kind stays
            // ADDITIONAL, and the refusal is printed once per attempt.
            foreach (var parent in new[] { other, branch })
            {
                _d.Answer(other.Handle.ToString(), "0,60", "", "", parent.Handle.ToString());
                AxisCommands.SetAxis(AxisStorage.KindSecondary);
                Assert.Equal("ADDITIONAL", Info(other).Kind);
            }
            // The count of split parts minus one gives the number of occurrences: 2.
            Assert.Equal(2, _d.Output.ToString().Split(new[] { "Родительская ось не найдена." }, System.StringSplitOptions.None).Length - 1);

            // Making the branch current makes the next sign station on it, not on the main axis.
            _d.Answer(branch.Handle.ToString(), "Текущая");
            AxisCommands.ManageAxis();
            _d.Answer("55,-20", "60,-20");
            SignCommands.PlaceCode("2.1");
            var sign = Blocks().Single();
            Assert.Equal(50.0, Data(sign).PicketValue);

            // Removing the axis leaves the sign in place but drops its picket to 0 and its axis
            // link.
            _d.Answer(branch.Handle.ToString(), "Удалить");
            AxisCommands.ManageAxis();
            Assert.Null(Info(branch));
            Assert.Equal(0.0, Data(sign).PicketValue);
            Assert.Equal("", Data(sign).AxisUid ?? "");
        }

        /// <summary>
        /// Only references to the "2.1" block are counted, so axis polylines and other entities do
        /// not change Single().
        /// </summary>
        ObjectId[] Blocks()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Where(id => tr.GetObject(id, OpenMode.ForRead) is BlockReference b && b.Name == "2.1").ToArray();
        }

        AutocadPlugin.Domain.SignData Data(ObjectId id)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                SignDataService.TryRead(tr, id, out var data);
                return data;
            }
        }
    }
}
