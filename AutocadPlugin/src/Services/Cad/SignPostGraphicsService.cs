using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// The posts drawn under a post group: one line per post, on layer "Знаки", from the group's lowest edge
    /// down by the group's height. Each line carries the extension-dictionary Xrecord SOLREDOR_POST_GRAPHIC
    /// (Text group id, Int32 post number).
    /// </summary>
    public static class SignPostGraphicsService
    {
        private const string PostGraphicKey = "SOLREDOR_POST_GRAPHIC";

        /// <summary>True for a post line of a group; cheap, and never throws.</summary>
        public static bool TryGetPostGroup(Transaction tr, Entity entity, out string postGroupId, out int order)
        {
            postGroupId = null;
            order = 0;
            try
            {
                TypedValue[] values = XrecordStore.Read(tr, entity, PostGraphicKey);
                if (values == null || values.Length < 2) return false;
                postGroupId = Convert.ToString(values[0].Value);
                order = Convert.ToInt32(values[1].Value);
                return !string.IsNullOrWhiteSpace(postGroupId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Redraws the posts and traffic markers of the given masters at their blocks' current scale.</summary>
        public static void RefreshSinglePostsForScaleInTransaction(Transaction tr, Database db, List<ObjectId> masterIds, SignScaleDrawingIndex index)
        {
            if (tr == null || db == null || masterIds == null) return;
            foreach (ObjectId id in masterIds)
            {
                SignData data;
                if (!SignDataService.TryRead(tr, id, out data) || !data.IsMaster) continue;
                var master = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                // The absolute X scale is used, so a mirrored block gets the same post layout as
                // an unmirrored one. A scale of almost zero falls back to 1.
                double scale = Math.Abs(master.ScaleFactors.X) > 1e-9 ? Math.Abs(master.ScaleFactors.X) : 1.0;
                SignLayoutPlan plan = SignLayoutGeometryService.BuildPlan(tr, db, master.BlockTableRecord, data, scale);
                DrawPosts(tr, db, master, data, plan);
                SignTrafficMarkerService.UpdateForSign(db, id);
            }
        }

        /// <summary>The group's post lines by post number; lines past <paramref name="keep"/> posts are erased.</summary>
        internal static Dictionary<int, Line> CollectPosts(Transaction tr, BlockTableRecord space, string postGroupId, int keep)
        {
            var existing = new Dictionary<int, Line>();
            foreach (ObjectId id in space)
            {
                var line = tr.GetObject(id, OpenMode.ForRead) as Line;
                string group;
                int order;
                if (line == null || !TryGetPostGroup(tr, line, out group, out order)
                    || !string.Equals(group, postGroupId, StringComparison.OrdinalIgnoreCase)) continue;
                // The first line met for each post number is kept. Repeats and numbers outside 1
                // to keep are erased. With keep 2, lines numbered 1, 1 and 3 leave one line for
                // post 1 and none for post 2, which is then drawn new.
                if (order >= 1 && order <= keep && !existing.ContainsKey(order)) existing[order] = line;
                else tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
            return existing;
        }

        internal static void DrawPosts(Transaction tr, Database db, BlockReference master, SignData data, SignLayoutPlan plan)
        {
            // Without a group id or plan items nothing is drawn, and existing post lines are left
            // as they are.
            if (string.IsNullOrWhiteSpace(data.PostGroupId) || plan.Items.Count == 0) return;
            var anchor = data.HasLayoutAnchor ? new Point3d(data.LayoutAnchorX, data.LayoutAnchorY, data.LayoutAnchorZ) : master.Position;
            List<SignLayoutPlanItem> items = plan.Items.Values.ToList();
            double left = items.Min(i => i.X - i.Width * 0.5);
            double right = items.Max(i => i.X + i.Width * 0.5);
            double bottom = items.Min(i => i.Y);
            double height = items.Max(i => i.Y + i.Height) - bottom;
            // A post count of zero or less still draws one post.
            int posts = Math.Max(1, data.PostCount);

            // Opened for write because CollectPosts may erase lines and new lines are appended
            // here.
            var space = (BlockTableRecord)tr.GetObject(master.OwnerId, OpenMode.ForWrite);
            Dictionary<int, Line> existing = CollectPosts(tr, space, data.PostGroupId, posts);

            for (int post = 1; post <= posts; post++)
            {
                // Posts sit at the centres of equal slots across the group's width. From 0 to 100
                // with two posts, x is 25 and 75.
                double x = left + (right - left) * (post - 0.5) / posts;
                Line line;
                if (existing.TryGetValue(post, out line))
                {
                    line = (Line)tr.GetObject(line.ObjectId, OpenMode.ForWrite);
                }
                else
                {
                    line = new Line { Layer = LayerService.LAYER_SIGNS };
                    space.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                    // Only new lines get the Xrecord. A reused line keeps the record it already
                    // carries.
                    XrecordStore.Write(tr, line, PostGraphicKey, new TypedValue((int)DxfCode.Text, data.PostGroupId), new TypedValue((int)DxfCode.Int32, post));
                }
                // Both ends are set on reused lines too, so they follow changes of anchor,
                // rotation or plan size.
                line.StartPoint = PostGroupService.ToWorld(anchor, master.Rotation, x, bottom);
                line.EndPoint = PostGroupService.ToWorld(anchor, master.Rotation, x, bottom - height);
            }
        }
    }
}
