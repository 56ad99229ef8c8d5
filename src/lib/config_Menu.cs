/*
 * LiteDB entities for cached menu rows and their groups. A menu's groupId points at a group's
 * GroupId, IsHidden and IsSplitter use 0 for a shown, normal item, and Stamp drives the
 * incremental merge.
 */
using LiteDB;

namespace GARSATO.CoDesign.lib
{
    public class config_Menu
    {
        public ObjectId Id { get; set; }
        public int menuId { get; set; }
        public int groupId { get; set; }
        public string Title { get; set; }
        public int ShowIndex { get; set; }    
        public string Url { get; set; }
        public string Remark { get; set; }
        public int IsSplitter { get; set; }
        public int IsHidden { get; set; }
        public long Stamp { get; set; }
    }
    public class config_MenuGroup
    {
        public ObjectId Id { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public int ShowIndex { get; set; }
        public int IsHidden { get; set; }
        public long Stamp { get; set; }
    }
}
