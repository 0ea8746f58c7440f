// Stand-in for Jotunn's PieceConfig: a piece's texts, icon, build table, category, station and requirements.
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>
        /// Unlike Jotunn, requirements and crafting station are not applied.
        /// </summary>
        internal void Apply(Piece piece)
        {
            if (!string.IsNullOrEmpty(Name))
            {
                piece.m_name = Name;
            }
            if (!string.IsNullOrEmpty(Description))
            {
                piece.m_description = Description;
            }
            if (Icon != null)
            {
                piece.m_icon = Icon;
            }
        }
    }
}
