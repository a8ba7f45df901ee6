/*
 * Mirrors a JSON tree of tool groups, model groups and families, where each family names an image
 * path. The properties have no defaults, so missing keys leave null lists or strings.
 */
using System.Collections.Generic;

namespace ObteRo.Models.InsertImage
{
    //--------------Json Data Struct ; 型式そのまんま --------------
    public class RootModel
    {
        public List<ToolsGroups> Groups { get; set; }
    }
    public class ToolsGroups
    {
        public string GroupName { get; set; }
        public List<ModelGroups> ModelGroups { get; set; }
    }
    public class ModelGroups
    {
        public string ModelGroupName { get; set; }
        public List<FamilyItem> Families { get; set; }
    }
    public class FamilyItem
    {
        public string FamilyName { get; set; }
        public string ImagePath { get; set; }
    }
}
