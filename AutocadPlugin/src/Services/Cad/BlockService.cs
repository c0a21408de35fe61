using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Sign block definitions: the DWG files in the Blocks folder beside AutocadPlugin.dll
    /// (<c>&lt;code&gt;.dwg</c>, variants <c>&lt;code&gt;&lt;suffix&gt;.dwg</c>), loaded into a drawing as block
    /// definitions. Per-instance definitions are named <c>&lt;code&gt;__&lt;unique&gt;</c>.
    /// </summary>
    public static class BlockService
    {
        public static string GetBlocksDirectory()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(BlockService).Assembly.Location) ?? "", "Blocks");
        }

        public static bool BlockFileExists(string code)
        {
            return !string.IsNullOrWhiteSpace(code) && File.Exists(Path.Combine(GetBlocksDirectory(), code.Trim() + ".dwg"));
        }

        /// <summary>
        /// Variant files of a code: the code followed by a suffix that does not continue the code itself, so
        /// "3.2a.dwg" is a variant of 3.2 while "3.24.dwg" and "3.2.1.dwg" are not.
        /// </summary>
        private static IEnumerable<string> FindVariantNames(string code)
        {
            string dir = GetBlocksDirectory();
            if (string.IsNullOrWhiteSpace(code) || !Directory.Exists(dir))
                return Enumerable.Empty<string>();
            string bare = code.Trim();
            return Directory.GetFiles(dir, bare + "*.dwg")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n.Length > bare.Length && n.StartsWith(bare, StringComparison.OrdinalIgnoreCase)
                    && !char.IsDigit(n[bare.Length]) && n[bare.Length] != '.')
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        }

        public static bool HasVariants(string code)
        {
            return FindVariantNames(code).Any();
        }

        /// <summary>The code itself (when its file exists) and its variants, each usable as a code to place.</summary>
        public static List<string> GetVariantCodes(string code)
        {
            var codes = new List<string>();
            if (BlockFileExists(code)) codes.Add(code.Trim());
            codes.AddRange(FindVariantNames(code));
            return codes;
        }

        public static string GetDefinitionCode(string codeOrBlockName)
        {
            return SignCustomContentRules.GetPublicCode(codeOrBlockName);
        }

        public static string GetDisplayCode(string codeOrBlockName)
        {
            return GetDefinitionCode(codeOrBlockName);
        }

        public static bool IsPerInstanceBlockCode(string code)
        {
            return SignCustomContentRules.SupportsCustomContent(code);
        }

        public static string MakeUniqueBlockName(string code)
        {
            return GetDefinitionCode(code) + "__" + Guid.NewGuid().ToString("N");
        }

        public static bool EnsureBlockDefinition(Database db, string code)
        {
            return EnsureBlockDefinitionAs(db, code, code);
        }

        public static bool EnsureBlockDefinitionAs(Database db, string code, string blockName)
        {
            if (db == null || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(blockName)) return false;
            if (!GetBlockDefinitionId(db, blockName).IsNull) return true;
            return EnsureBlockDefinitionFromFileAs(db, Path.Combine(GetBlocksDirectory(), GetDefinitionCode(code) + ".dwg"), blockName);
        }

        /// <summary>Loads the drawing at <paramref name="dwgPath"/> into <paramref name="db"/> as block <paramref name="blockName"/>.</summary>
        public static bool EnsureBlockDefinitionFromFileAs(Database db, string dwgPath, string blockName)
        {
            if (db == null || string.IsNullOrWhiteSpace(blockName) || !File.Exists(dwgPath)) return false;
            try
            {
                using (var source = new Database(false, true))
                {
                    source.ReadDwgFile(dwgPath, FileShare.Read, true, "");
                    db.Insert(blockName, source, true);
                }
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        public static ObjectId GetBlockDefinitionId(Database db, string code)
        {
            if (db == null || string.IsNullOrWhiteSpace(code)) return ObjectId.Null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId id = table.Has(code) ? table[code] : ObjectId.Null;
                tr.Commit();
                return id;
            }
        }
    }
}
