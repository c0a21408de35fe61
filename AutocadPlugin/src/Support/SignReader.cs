/*
 * Collects the master signs placed in a drawing's model space and returns them in schedule order.
 * ReadMasterSigns walks model space in one transaction and asks SignDataService.TryRead to turn
 * each block reference into a SignData. It keeps only the records marked IsMaster. The private
 * helpers then build sort keys from AxisKind and from the suffix found in PicketText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;

namespace AutocadPlugin.Support
{
    internal static class SignReader
    {
        public static List<SignData> ReadMasterSigns(Document document)
        {
            List<SignData> signs = new List<SignData>();
            Database database = document.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    BlockReference blockRef = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                    SignData sign;
                    if (blockRef != null && SignDataService.TryRead(transaction, blockRef.ObjectId, out sign) && sign != null && sign.IsMaster)
                    {
                        signs.Add(sign);
                    }
                }
                // Committing ends the read-only transaction normally; disposing it without a
                // commit would abort it.
                transaction.Commit();
            }

            // Rank 0 (additional or suffixed) sorts before rank 1, then the suffix order, then the
            // picket value, text and note; OrderBy is stable, so full ties keep model-space order.
            return signs
                .OrderBy(GetAdditionalRank)
                .ThenBy(GetSuffixOrder)
                .ThenBy(sign => sign.PicketValue)
                .ThenBy(sign => sign.PicketText)
                .ThenBy(sign => sign.PicketNote)
                .ToList();
        }

        private static int GetAdditionalRank(SignData sign)
        {
            string kind = sign != null ? sign.AxisKind : "";
            if (kind == null)
            {
                kind = "";
            }
            string normalizedKind = kind.Trim().ToUpperInvariant();
            string suffix = ExtractPicketSuffix(sign != null ? sign.PicketText : "");
            // A sign counts as additional either by its axis kind or by carrying a picket suffix,
            // so both cases share rank 0.
            if (normalizedKind == "ADDITIONAL" || !string.IsNullOrWhiteSpace(suffix)) { return 0; }
            return 1;
        }

        private static int GetSuffixOrder(SignData sign)
        {
            string suffix = ExtractPicketSuffix(sign != null ? sign.PicketText : "");
            // Signs without a suffix sort after all suffixed ones.
            if (string.IsNullOrWhiteSpace(suffix)) { return int.MaxValue; }
            char letter = suffix[0];
            // Example: suffix "b2" gives letter index 1 and number 2, so the key is 2*26+1 = 53,
            // while "a" gives 0; letters outside a–z take index 26, and a number that fails to
            // parse stays 0.
            int letterIndex = letter >= 'a' && letter <= 'z' ? (letter - 'a') : 26;
            int number = 0;
            if (suffix.Length > 1)
            {
                int.TryParse(suffix.Substring(1), out number);
            }
            return (number * 26) + letterIndex;
        }

        private static string ExtractPicketSuffix(string picketText)
        {
            string text = (picketText ?? "").Trim().ToLowerInvariant();
            // Example: "ПК12a+30" lowercases to "пк12a+30", with the marker at 0 and "+" at 5; the
            // digits are skipped up to position 4, giving the suffix "a". "пк12+30" yields ""
            // because only digits lie before "+".
            int pkIndex = text.IndexOf("пк");
            int plusIndex = text.IndexOf("+", StringComparison.Ordinal);
            // The first "+" must lie at least one character past the marker; a "+" before the
            // marker, or no "+" at all, means there is no suffix.
            if (pkIndex < 0 || plusIndex <= pkIndex + 2) { return ""; }
            int position = pkIndex + 2;
            while (position < plusIndex && char.IsDigit(text[position])) { position++; }
            if (position >= plusIndex) { return ""; }
            return text.Substring(position, plusIndex - position);
        }
    }
}
