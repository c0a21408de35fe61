using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AutocadPlugin.Catalog;
using AutocadPlugin.Commands;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Views;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace SolreDor.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, because they share static state such as
    /// Drawing.OnDialog and the loaded host.
    /// </summary>
    [Collection("process-wide state")]
    public class SignPlacementTests
    {
        readonly Drawing _d = new Drawing();

        public SignPlacementTests()
        {
            // xUnit builds a new instance for every test, so both plugin assemblies are loaded
            // again before each one.
            AcadHost.Host.Load(typeof(SignCommands).Assembly.Location);
            AcadHost.Host.Load(typeof(StationingPlugin.PluginEntry).Assembly.Location);
        }

        /// <summary>
        /// Returns every entity of type T in the current space, opened read-only.
        /// </summary>
        T[] InSpace<T>() where T : Entity
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
        }

        [Fact]
        public void A_normal_sign_is_placed_at_its_leader_stationed_labelled_and_on_a_post()
        {
            // The axis runs along +X from the origin, so a point at x=40 is stationed as ПК0+40.
            _d.SetAxis(_d.AddPolyline(0, 0, 100, 0));
            // The first answer starts the leader, the second places the sign. A point above this
            // axis is expected to give side "L".
            _d.Answer("40,5", "40,15");
            SignCommands.PlaceCode("2.1");

            var sign = InSpace<BlockReference>().Single(b => b.Name == "2.1");
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(40, 15, 0), sign.Position);
            Assert.Equal("Знаки", sign.Layer);
            Assert.Equal(0.5, sign.ScaleFactors.X);
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                Assert.True(SignDataService.TryRead(tr, sign.ObjectId, out var data));
                Assert.Equal("ПК0+40", data.PicketText);
                Assert.Equal("L", data.Side);
                Assert.False(string.IsNullOrEmpty(data.AxisUid));
                Assert.True(data.IsMaster && !string.IsNullOrEmpty(data.PostGroupId));
            }
            Assert.Contains(InSpace<Polyline>(), p => p.NumberOfVertices == 2 && p.GetPoint2dAt(0).Y == 5 && p.GetPoint2dAt(1).Y == 15);
            Assert.Equal(new[] { "2.1", "ПК0+40" }, InSpace<DBText>().Select(t => t.TextString).OrderBy(t => t));
            Assert.Single(InSpace<Line>());
            Assert.Contains("[RS] Знак 2.1 установлен: ПК0+40", _d.Output.ToString());
        }

        [Fact]
        public void A_composite_code_goes_to_Place_and_makes_its_block_leader_and_labels()
        {
            _d.SetAxis(_d.AddPolyline(0, 0, 100, 0));
            // The static hook accepts the parameters form with OK instead of showing it.
            Drawing.OnDialog = f => { Assert.Equal("CompositeBlockParametersForm", f.GetType().Name); f.DialogResult = DialogResult.OK; };
            // Both points lie below the axis at x=30, so the label reads ПК0+30.
            _d.Answer("30,-5", "30,-15");
            SignCommands.PlaceCode("АПП");

            var block = InSpace<BlockReference>().Single(b => b.Name.StartsWith("АПП"));
            Assert.Equal("Знаки", block.Layer);
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(30, -15, 0), block.Position);
            // LIST output shows the names of the xdata applications attached to the block.
            string listed = _d.Run("LIST", block.Handle.ToString());
            Assert.Contains("[SOLREDOR_APP_DATA]", listed);
            Assert.Contains("[SOLREDOR_COMPOSITE_BLOCK]", listed);
            Assert.Contains("ПК0+30", string.Join("|", InSpace<DBText>().Select(t => t.TextString)));
            Assert.Contains("[RS] Составной блок 'Активный пешеходный переход' добавлен.", _d.Output.ToString());
        }

        [Fact]
        public void An_empty_pending_code_places_nothing()
        {
            // No axis is set up, so the only expected effect is the message.
            SignCommands.PlaceCode("");
            Assert.Contains("[RS] Знак не выбран.", _d.Output.ToString());
            Assert.Empty(InSpace<BlockReference>());
        }

        [Fact]
        public void Sign_browser_lists_the_signs_with_blocks_and_filters_by_search()
        {
            using (var form = new SignBrowserForm())
            {
                // Private members are reached by name, so renaming InitData, _lbSigns or _tbSearch
                // breaks this test.
                typeof(SignBrowserForm).GetMethod("InitData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                var list = (ListBox)typeof(SignBrowserForm).GetField("_lbSigns", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // The list shows every catalogue sign except the Таблички category.
                int expected = SignCatalog.Categories.Where(c => c != SignCategory.Таблички).Sum(c => SignCatalog.ByCategory(c).Count());
                Assert.Equal(expected, list.Items.Count);

                ((TextBox)typeof(SignBrowserForm).GetField("_tbSearch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text = "АПП";
                // Setting the text filters the list straight away; exactly these two entries
                // remain, in this order.
                Assert.Equal(new[] { "АПП - Активный пешеходный переход", "АПП 2 - Активный пешеходный переход" }, list.Items.Cast<object>().Select(i => i.ToString()));
            }
        }
    }
}
