/*
 * Data shapes for one rules document: a version and scope, road-category rules that each yield a
 * Tiporazmer, and string-keyed lookups for shield size, SKM options nested by two keys, and
 * foundation by SKM.
 */
using System;
using System.Collections.Generic;

namespace AutocadPlugin.Models
{
    public class SingleRulesRoot
    {
        public int Version { get; set; }

        public string Scope { get; set; }

        public List<RoadCategoryRule> RoadCategoryToTiporazmer { get; set; }

        public Dictionary<string, string> ShieldSizeByTiporazmer { get; set; }

        public Dictionary<string, Dictionary<string, List<string>>> SkmOptionsByWindZoneAndTiporazmer { get; set; }

        public Dictionary<string, string> FoundationBySkm { get; set; }
    }

    public class RoadCategoryRule
    {
        public string RoadCategory { get; set; }

        public List<string> RoadCategoryIn { get; set; }

        public bool? IsRepair { get; set; }

        public string Tiporazmer { get; set; }
    }
}
