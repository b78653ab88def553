/*
 * Holds one row of the equipment panel: ids, text and flags set once by the constructor, plus
 * display values that CapturePresentation fills from the row's tool or crest for a given player. A
 * tool fills the artwork, silk cost and, when its amount is shown, the remaining count and
 * capacity; a crest fills only the artwork.
 */
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal sealed class EquipmentRow
    {
        internal readonly string Id, Title, Subtitle, Description;
        internal readonly EquipmentRowKind Kind;
        internal readonly ToolCrest Crest;
        internal readonly ToolItem Tool;
        /// <summary>
        /// True when the row shows a crest or a tool item.
        /// </summary>
        internal bool NativeText { get { return Crest != null || Tool != null; } }
        internal readonly int Index;
        internal readonly bool Locked, Equipped;
        internal readonly System.Nullable<ToolItemType> Socket;
        /// <summary>
        /// -1 means no amount is shown.
        /// </summary>
        internal int ToolRemaining { get; private set; } = -1;
        internal int ToolCapacity { get; private set; }
        internal int SilkCost { get; private set; }
        internal Sprite Artwork { get; private set; }
        internal EquipmentRow(string id, string title, string subtitle, string description, EquipmentRowKind kind,
            int index = -1, ToolCrest crest = null, ToolItem tool = null, bool locked = false, bool equipped = false,
            System.Nullable<ToolItemType> socket = default(System.Nullable<ToolItemType>))
        {
            // The description is stored after passing through EquipmentText.Plain.
            Id = id; Title = title; Subtitle = subtitle; Description = EquipmentText.Plain(description);
            Kind = kind; Index = index; Crest = crest; Tool = tool; Locked = locked; Equipped = equipped;
            Socket = socket;
        }

        internal void CapturePresentation(PlayerSlot p)
        {
            // Each capture starts from cleared values, so a row whose item is gone keeps no old
            // values.
            Artwork = null;
            ToolRemaining = -1;
            ToolCapacity = 0;
            SilkCost = 0;
            // The Unity bool check also rejects a destroyed tool object; a crest row shows its
            // silhouette while locked.
            if (Tool != null && Tool)
            {
                Artwork = Tool.InventorySpriteModified;
                if (Tool.DisplayAmountText)
                {
                    // Both counts are clamped at 0.
                    ToolRemaining = System.Math.Max(0, p.Data.GetToolData(Tool.name).AmountLeft);
                    ToolCapacity = System.Math.Max(0, ToolItemManager.GetToolStorageAmount(Tool));
                }
                SilkCost = Tool.Usage.SilkRequired;
            }
            else if (Crest != null && Crest)
                Artwork = Locked ? Crest.CrestSilhouette : Crest.CrestSprite;
        }
    }
}
