using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using PicketPlugin;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class SignCoreTests
    {
        readonly Drawing _d = new Drawing();

        public SignCoreTests()
        {
            // Loads the sign assembly so the blocks folder is resolved beside it.
            AcadHost.Host.Load(typeof(BlockService).Assembly.Location);
        }

        [Fact]
        public void Blocks_folder_beside_the_plugin_holds_the_sign_files_and_variants_keep_to_their_code()
        {
            string dir = BlockService.GetBlocksDirectory();
            // The blocks folder is the "Blocks" subfolder next to the plugin assembly.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(BlockService).Assembly.Location), "Blocks"), dir);
            Assert.True(File.Exists(Path.Combine(dir, "2.1.dwg")));
            // 3.24 begins with 3.2 but is not its variant; variants go by the whole code, not by
            // prefix.
            Assert.False(BlockService.HasVariants("3.2"));
            Assert.Equal(new List<string> { "3.24" }, BlockService.GetVariantCodes("3.24"));
            // GetDefinitionCode undoes what MakeUniqueBlockName adds, giving back the code the
            // block was made for.
            Assert.Equal("5.8.3a", BlockService.GetDefinitionCode(BlockService.MakeUniqueBlockName("5.8.3а")));
            // Returns true once the definition exists. An unknown code has no file and returns
            // false.
            Assert.True(BlockService.EnsureBlockDefinition(_d.Db, "2.1"));
            Assert.False(BlockService.GetBlockDefinitionId(_d.Db, "2.1").IsNull);
            Assert.False(BlockService.EnsureBlockDefinition(_d.Db, "no-such-sign"));
        }

        [Fact]
        public void Sign_data_round_trips_and_the_picket_writer_reads_and_keeps_it()
        {
            var sign = _d.AddSignBlock("2.1", 10, 10);
            var data = new SignData
            {
                Code = "2.1", Size = "II", PicketValue = 12.5, PicketText = "ПК0+12", Side = "R", AxisUid = "abc", AxisHandle = "1F",
                AxisName = "", AxisKind = "MAIN", PostCount = 2, IsMaster = true, PostGroupId = "g1", HasLayoutAnchor = true,
                LayoutAnchorX = 1.5, LayoutAnchorY = -2, WithoutSchedule = true, CustomTrafficMarkerAngleOffset = 0.25,
                Slaves = new List<SlaveSpec>
                {
                    new SlaveSpec { OrderIndex = 2, Code = "8.1.1", Size = "II", ElementId = "e2", ParentElementId = "e1", Placement = "BELOW" },
                    new SlaveSpec { OrderIndex = 3, Code = "3.24", ElementId = "e3" }
                }
            };
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                SignDataService.Write(tr, (BlockReference)tr.GetObject(sign, OpenMode.ForRead), data);
                tr.Commit();
            }
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                Assert.True(SignDataService.TryRead(tr, sign, out var read));
                // Comparing JSON checks every serialized property, slaves included, so a new
                // SignData property is covered without a new assert.
                Assert.Equal(JsonConvert.SerializeObject(data), JsonConvert.SerializeObject(read));

                var br = (BlockReference)tr.GetObject(sign, OpenMode.ForRead);
                Assert.True(SignDataPicketWriter.TryReadAxisBinding(br, tr, out var handle, out _, out var uid, out var kind));
                Assert.Equal(new[] { "1F", "abc", "MAIN" }, new[] { handle, uid, kind });
                // Writing a picket must leave the rest of the record alone; the slave list read
                // after it is unchanged.
                Assert.True(SignDataPicketWriter.TryWritePicket(br, tr, 40, "ПК0+40", "L", "", out _));
                Assert.True(SignDataService.TryRead(tr, sign, out var after));
                Assert.Equal("ПК0+40", after.PicketText);
                Assert.Equal(new[] { "8.1.1", "3.24" }, after.Slaves.Select(s => s.Code));
                // TryRead returns false both for an entity without sign data and for a null id.
                Assert.False(SignDataService.TryRead(tr, _d.AddPolyline(0, 0, 1, 1), out _));
                Assert.False(SignDataService.TryRead(tr, ObjectId.Null, out _));
            }
        }
    }
}
