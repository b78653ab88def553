/*
 * Computes pixel rectangles for the equipment menu: player cards on a 1600 by 1000 board, the
 * panels inside one card, glyph cells in a 1024 by 512 art sheet, and pages over catalog entries.
 * Card's result feeds EquipmentCardLayout, which derives every sub-rectangle from the card and its
 * grid and picker flags. Row, LoadoutSlot and Action then index into those results. EquipmentText
 * strips markup and filters names by a query.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cyrorix.Silksong.Core;

internal static class EquipmentBoardLayout
{
    internal const int Width = 1600, Height = 1000;
    /// <summary>
    /// Returns an empty rectangle for counts outside 1..8 or out-of-range positions. A short last
    /// row is centred. Example: with count 3 there are two columns, each card min(760, 766) = 760
    /// wide and (790 - 12) / 2 = 389 high. Position 2 sits alone in row 1 at x = 28 + (1544 - 760)
    /// / 2 = 420 and y = 519.
    /// </summary>
    internal static MenuBounds Card(int position, int count)
    {
        if (count < 1 || count > 8 || position < 0 || position >= count) return default(MenuBounds);
        int columns = count == 1 ? 1 : count <= 4 ? 2 : 4;
        int rows = (count + columns - 1) / columns;
        double cardWidth = Math.Min(760d, (Width - 56 - (columns - 1) * 12d) / columns);
        double cardHeight = (790d - (rows - 1) * 12d) / rows;
        int row = position / columns, column = position % columns;
        int rowItems = Math.Min(columns, count - row * columns);
        double rowStart = (Width - 56 - (rowItems * cardWidth + (rowItems - 1) * 12d)) * 0.5d;
        return new MenuBounds(28d + rowStart + column * (cardWidth + 12d), 118d + row * (cardHeight + 12d), cardWidth, cardHeight);
    }
}

internal readonly struct EquipmentCardLayout
{
    internal readonly MenuBounds Bounds, Name, Device, Section, Counter, Previous, Next, List, Preview, Body, Details, Status, Hint;
    internal readonly MenuBounds Loadout, LoadoutTitle, Target;
    internal readonly int Capacity, Columns, LoadoutCapacity;
    private readonly int cellHeight, actions, loadoutColumns;

    internal EquipmentCardLayout(MenuBounds card, bool grid = false, int entries = int.MaxValue, bool picker = false)
    {
        Bounds = card;
        double left = card.X, top = card.Y, width = card.Width, height = card.Height;
        // A picker on a card at least 600 by 480 places the loadout in a 181-pixel column and
        // shifts the list 197 pixels right. Smaller pickers place a one-row strip above the list
        // and push the list down 59 pixels.
        bool split = picker && width >= 600 && height >= 480;
        double panelLeft = left + 18, listTop = top + 94, panelWidth = width - 36;
        Loadout = LoadoutTitle = Target = default(MenuBounds);
        LoadoutCapacity = loadoutColumns = 0;
        if (picker)
        {
            if (split)
            {
                Loadout = new MenuBounds(left + 18, top + 69, 181, height - 188);
                panelLeft += 197;
                panelWidth -= 197;
                loadoutColumns = 3;
                LoadoutCapacity = 15;
            }
            else
            {
                Loadout = new MenuBounds(left + 18, top + 66, width - 36, 55);
                listTop += 59;
                loadoutColumns = Math.Max(1, (int)((width - 52) / 34));
                LoadoutCapacity = loadoutColumns;
            }
            LoadoutTitle = new MenuBounds(Loadout.X + 8, Loadout.Y + 3, Loadout.Width - 16, 17);
            if (split) Target = new MenuBounds(Loadout.X + 8, Loadout.Y + Loadout.Height - 49, Loadout.Width - 16, 26);
        }
        // Grid columns come from the panel width per cell, 77 pixels on wide cards and 53
        // otherwise, kept within 3..9. Plain lists use one column.
        Columns = grid ? Math.Max(3, Math.Min(9, (int)(panelWidth / (width > 500 ? 77 : 53)))) : 1;
        cellHeight = grid ? (width > 500 ? 64 : 48) : 35;
        actions = grid ? 4 : 3;
        if (picker && !split) cellHeight = grid ? 38 : 29;
        Status = new MenuBounds(left + 22, top + height - 114, width - 44, 36);
        Hint = new MenuBounds(left + 40, top + height - 34, width - 80, 22);
        // Counts the rows that fit above the status line, capped at 8 for grids and 12 for lists.
        // Outside pickers the minimum is 2 or 3 rows. Example: a non-picker list on a 389-pixel
        // card fits (389 - 249) / 35 = 4 rows.
        int fitted = picker ? Math.Max(1, Math.Min(grid ? 8 : 12, (int)((Status.Y - listTop - 47) / cellHeight))) : Math.Max(grid ? 2 : 3, Math.Min(grid ? 8 : 12, (int)((height - 249) / cellHeight)));
        // Grids drop rows the entries cannot fill: 5 entries in 5 columns need 1 row, and 0
        // entries still keep 1.
        int rows = grid ? Math.Min(fitted, 1 + Math.Max(0, entries - 1) / Columns) : fitted;
        Capacity = Columns * rows;
        Name = new MenuBounds(left + 42, top + 11, width - 84, 29);
        Device = new MenuBounds(left + 34, top + 42, width - 68, 20);
        Section = new MenuBounds(panelLeft + 4, listTop - 27, panelWidth - 112, 22);
        Counter = new MenuBounds(left + width - 123, listTop - 27, 57, 22);
        Previous = new MenuBounds(left + width - 63, listTop - 26, 23, 21);
        Next = new MenuBounds(left + width - 37, listTop - 26, 23, 21);
        List = new MenuBounds(panelLeft, listTop, panelWidth, Capacity / Columns * cellHeight);
        Preview = new MenuBounds(panelLeft + 4, List.Y + List.Height + 4, panelWidth - 8, 30);
        double bodyTop = Preview.Y + Preview.Height + 4;
        // Body takes whatever height remains between the preview strip and 8 pixels above Status,
        // and is never negative.
        Body = new MenuBounds(panelLeft + 6, bodyTop, panelWidth - 12, Math.Max(0, (Status.Y - 8) - bodyTop));
        Details = new MenuBounds(left + 22, top + 94, width - 44, height - 216);
    }

    internal MenuBounds LoadoutSlot(int index)
    {
        if (index < 0 || index >= LoadoutCapacity) return default(MenuBounds);
        // Slots fill left to right, then down. A split loadout has several 46-pixel rows, while
        // the single strip has one 30-pixel row.
        double slotWidth = (Loadout.Width - 16) / loadoutColumns;
        double slotHeight = LoadoutCapacity > loadoutColumns ? 46 : 30;
        return new MenuBounds(Loadout.X + 8 + (index % loadoutColumns) * slotWidth,
            Loadout.Y + 21 + (index / loadoutColumns) * slotHeight, slotWidth - 3, slotHeight - 2);
    }

    internal MenuBounds Row(int visibleIndex)
    {
        if (visibleIndex < 0 || visibleIndex >= Capacity) return default(MenuBounds);
        // Cells are laid out in row-major order, with a 4-pixel gutter only in grids.
        double width = List.Width / Columns;
        return new MenuBounds(List.X + (visibleIndex % Columns) * width, List.Y + (visibleIndex / Columns) * cellHeight,
            width - (Columns > 1 ? 4 : 0), cellHeight - 2);
    }

    internal MenuBounds Action(int index)
    {
        // Three or four buttons share the card width, less 36 pixels of margin and 6-pixel gaps,
        // on a row 73 pixels above the card's bottom.
        double width = (Bounds.Width - 36 - (actions - 1) * 6) / actions;
        return index < 0 || index >= actions ? default(MenuBounds) : new MenuBounds(Bounds.X + 18 + index * (width + 6),
            Bounds.Y + Bounds.Height - 73, width, 29);
    }
}

internal static class EquipmentArtLayout
{
    internal const int Width = 1024, Height = 512;

    internal static MenuBounds Cell(EquipmentGlyph glyph)
    {
        switch (glyph)
        {
            case EquipmentGlyph.Title: return new MenuBounds(0, 0, 512, 96);
            case EquipmentGlyph.Crown: return new MenuBounds(512, 0, 256, 96);
            case EquipmentGlyph.Corner: return new MenuBounds(0, 112, 64, 64);
            case EquipmentGlyph.Pointer: return new MenuBounds(80, 112, 48, 48);
            case EquipmentGlyph.Lock: return new MenuBounds(144, 112, 32, 40);
            case EquipmentGlyph.Ready: return new MenuBounds(192, 112, 40, 40);
            case EquipmentGlyph.Socket: return new MenuBounds(240, 112, 40, 40);
            case EquipmentGlyph.Bench: return new MenuBounds(288, 112, 40, 40);
            case EquipmentGlyph.Back: return new MenuBounds(336, 112, 32, 40);
            case EquipmentGlyph.Divider: return new MenuBounds(0, 208, 384, 40);
            case EquipmentGlyph.Backdrop: return new MenuBounds(512, 208, 512, 256);
            case EquipmentGlyph.Hover: return new MenuBounds(0, 288, 480, 48);
            case EquipmentGlyph.ButtonRail: return new MenuBounds(0, 368, 256, 40);
            case EquipmentGlyph.Needle: return new MenuBounds(384, 112, 32, 64);
            case EquipmentGlyph.SilkKnot: return new MenuBounds(432, 112, 48, 48);
            case EquipmentGlyph.PartyMark: return new MenuBounds(768, 0, 128, 96);
            case EquipmentGlyph.Camera: return new MenuBounds(512, 112, 48, 48);
            case EquipmentGlyph.Interface: return new MenuBounds(568, 112, 48, 48);
            case EquipmentGlyph.Settings: return new MenuBounds(624, 112, 48, 48);
            case EquipmentGlyph.Reports: return new MenuBounds(680, 112, 48, 48);
            case EquipmentGlyph.RemotePlay: return new MenuBounds(736, 112, 48, 48);
            case EquipmentGlyph.Debug: return new MenuBounds(792, 112, 48, 48);
            default: return default(MenuBounds);
        }
    }

    internal static MenuBounds Fit(MenuBounds target, EquipmentGlyph glyph)
    {
        MenuBounds source = Cell(glyph);
        if (!target.Valid || !source.Valid) return default(MenuBounds);
        // These two glyphs stretch to fill the target instead of keeping their aspect ratio.
        if (glyph == EquipmentGlyph.Backdrop || glyph == EquipmentGlyph.Hover) return target;
        // Scales uniformly and centres the result. For example, the 32 by 40 Lock cell in a 40 by
        // 40 target keeps scale 1 and is inset 4 pixels on each side.
        double scale = Math.Min(target.Width / source.Width, target.Height / source.Height);
        double width = source.Width * scale, height = source.Height * scale;
        return new MenuBounds(target.CenterX - width * 0.5d, target.CenterY - height * 0.5d, width, height);
    }
}

internal static class EquipmentText
{
    private static readonly Regex Breaks = new Regex(@"<(br\s*/?|/p|page)\s*>", RegexOptions.IgnoreCase);
    private static readonly Regex Tags = new Regex(@"<[^>]+>");

    internal static string Plain(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Break tags become newlines before other tags are stripped, so line structure survives.
        string cleaned = Breaks.Replace(text, "\n");
        cleaned = Tags.Replace(cleaned, "");
        // &amp; is decoded last, so "&amp;lt;" ends as the literal text "&lt;" rather than "<".
        cleaned = cleaned.Replace("\r", "").Replace("&nbsp;", " ")
            .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
        return cleaned.Trim();
    }

    internal static bool Matches(string name, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        // An empty query matches everything. Otherwise this is a substring search that ignores
        // case and non-spacing marks such as accents.
        return CultureInfo.InvariantCulture.CompareInfo.IndexOf(name, query.Trim(),
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }
}

internal readonly struct CatalogPage
{
    internal readonly int Page, Pages, Start, Count;
    /// <summary>
    /// The long sum avoids overflow near int.MaxValue. Example: 25 items at 12 per page gives 3
    /// pages, so a request for page 5 becomes page 2 with start 24 and count 1. Zero items give one
    /// empty page.
    /// </summary>
    internal CatalogPage(int total, int requested, int size = 12)
    {
        total = Math.Max(0, total);
        size = Math.Max(1, Math.Min(48, size));
        Pages = (int)Math.Max(1L, ((long)total + size - 1L) / size);
        Page = Math.Max(0, Math.Min(Pages - 1, requested));
        Start = Page * size;
        Count = Math.Min(size, total - Start);
    }
}
