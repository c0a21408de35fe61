/*
 * Gives each test a fresh drawing in the host with its output captured, plus helpers that add
 * axes, polylines and sign blocks and read back sign data and attributes. Prompts are answered
 * from text lines fed to the host. Modal dialogs are answered through the static OnDialog, which
 * one process-wide handler consumes. Each helper that writes opens and commits its own
 * transaction, except Append, which works in the caller's transaction.
 */
using System;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SolreDor.Tests
{
    /// <summary>A new drawing in the host example, with its prompts answered from the given lines.</summary>
    public sealed class Drawing
    {
        /// <summary>
        /// Collects every line the host writes for the whole test; Run returns all of it so far,
        /// not only the last command's output, so tests check it with Contains.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// The active document is looked up on each access, so it follows whichever document the
        /// host has active.
        /// </summary>
        public Document Doc => CoreApp.DocumentManager.MdiActiveDocument;
        public Database Db => Doc.Database;

        /// <summary>How the next modal dialogs are answered: the test acts on the shown form (default: Cancel).</summary>
        public static Action<System.Windows.Forms.Form> OnDialog;
        /// <summary>
        /// The dialog handler is attached once per process, while a Drawing is built for each test.
        /// </summary>
        static bool _hooked;

        public Drawing(params string[] answers)
        {
            if (!_hooked)
            {
                _hooked = true;
                Autodesk.AutoCAD.ApplicationServices.Application.ModalDialogShown += f =>
                {
                    // Uses the test's answer, or Cancel when none is set, and clears OnDialog
                    // before acting, so each answer serves one dialog and any later dialog is
                    // cancelled unless a test sets a new answer.
                    var act = OnDialog ?? (form => form.DialogResult = System.Windows.Forms.DialogResult.Cancel);
                    OnDialog = null;
                    act(f);
                };
            }
            // Starts the host on the given answers joined by newlines, with all output going to
            // Output.
            Host.Start(new StringReader(string.Join("\n", answers)), Output);
        }

        /// <summary>The next prompts take these lines.</summary>
        public void Answer(params string[] answers) => Host.Start(new StringReader(string.Join("\n", answers) + "\n"), Output, false);

        /// <summary>Runs one command through the host; its prompts take the next input lines.</summary>
        public string Run(string command, params string[] answers)
        {
            // Feeds the answers before the command so that its prompts read them; with no answers
            // the input is a single empty line.
            Answer(answers);
            Host.Execute(command);
            return Output.ToString();
        }

        /// <summary>Marks the polyline as a main axis stationed from its first vertex, makes it the current axis and recalculates all pickets.</summary>
        public ObjectId SetAxis(ObjectId axis, string roadName = "")
        {
            // Marks the axis, makes it current and recalculates the pickets in one transaction
            // committed at the end. The id is returned so calls can be nested, as in
            // SetAxis(AddPolyline(...)).
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                StationingPlugin.AxisStorage.MarkAxis(axis, 1, "MAIN", "", "2", tr, "", "", roadName, "", "TWO_WAY", "");
                StationingPlugin.DocStateStorage.SetCurrentAxis(axis, tr);
                StationingPlugin.RecalcService.RecalcAll(Db, tr);
                tr.Commit();
            }
            return axis;
        }

        public ObjectId AddPolyline(params double[] xy)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var pl = new Polyline();
                // Reads the numbers as x,y pairs with zero bulge and width, so (0,0,100,0) gives
                // two vertices joined by one straight 100-unit segment; an odd last number is
                // dropped by the integer division.
                for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
                var id = Append(tr, pl);
                tr.Commit();
                return id;
            }
        }

        public ObjectId Append(Transaction tr, Entity e)
        {
            // Opens the current space for write and appends the entity in the caller's
            // transaction; the entity persists only if the caller commits.
            var space = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
            var id = space.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return id;
        }

        /// <summary>A block reference of a block named <paramref name="name"/> with a PK attribute.</summary>
        public ObjectId AddSignBlock(string name, double x, double y)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
                ObjectId defId;
                // Reuses the block definition of that name, so a second sign with the same code
                // shares it; otherwise adds an empty definition.
                if (bt.Has(name)) defId = bt[name];
                else
                {
                    var def = new BlockTableRecord { Name = name };
                    defId = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                }
                var br = new BlockReference(new Point3d(x, y, 0), defId);
                var id = Append(tr, br);
                // The PK attribute, with empty text, is added to the reference only, not to the
                // definition.
                var att = new AttributeReference { Tag = "PK", TextString = "" };
                br.AttributeCollection.AppendAttribute(att);
                tr.AddNewlyCreatedDBObject(att, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>The sign data record (ODD_SIGN_DATA/DATA) as key → value of the master section.</summary>
        public System.Collections.Generic.Dictionary<string, object> SignRecord(ObjectId blockId)
        {
            var result = new System.Collections.Generic.Dictionary<string, object>();
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(blockId, OpenMode.ForRead);
                var ext = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead);
                var dict = (DBDictionary)tr.GetObject(ext.GetAt("ODD_SIGN_DATA"), OpenMode.ForRead);
                var data = ((Xrecord)tr.GetObject(dict.GetAt("DATA"), OpenMode.ForRead)).Data.AsArray();
                // Reads the values as key, value pairs; an odd last value is skipped, and a
                // repeated key keeps the later value.
                for (int i = 0; i + 1 < data.Length; i += 2)
                {
                    // Pairs from the first "Slave" key onward are left out.
                    if ((string)data[i].Value == "Slave") break;
                    result[(string)data[i].Value] = data[i + 1].Value;
                }
                tr.Commit();
            }
            return result;
        }

        public string Attribute(ObjectId blockId, string tag)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(blockId, OpenMode.ForRead);
                // First throws if the block has no attribute with this tag; the transaction ends
                // without commit.
                return br.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).First(a => a.Tag == tag).TextString;
            }
        }
    }
}
