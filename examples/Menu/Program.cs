/*
 * Builds a window whose main menu holds three owner-drawn items and runs it until the window
 * closes. Each item sizes itself from its caption and font, then paints a highlight, then a check
 * mark or its bitmap, then the caption. The third item opens a submenu of two more items, and
 * clicking the second item toggles its check mark.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using XtendedMenu;

/// <summary>
/// A window whose main menu holds XtendedMenuItems of each MENUTYPE, painted from VxCaption,
/// VxFont and VxBitmap; a checked item gets DrawCheckMark.
/// </summary>
internal class PaintedMenuItem : XtendedMenuItem
{
	public PaintedMenuItem(string f_caption, Bitmap f_image, Font f_font, MENUTYPE f_type)
		: base(f_caption, f_image, (s, e) => Console.WriteLine("clicked " + f_caption), f_font, f_type)
	{
	}

	protected override void OnMeasureItem(MeasureItemEventArgs e)
	{
		Size l_size = TextRenderer.MeasureText(VxCaption, VxFont);
		// A submenu item gets 8 pixels beyond its text, and the others get 28 for the icon column
		// and margins, so a caption 60 wide gives 88 or 68.
		e.ItemWidth = l_size.Width + (VxMenuType == MENUTYPE.M_SMENU ? 8 : 28);
		// Items are at least 20 pixels tall plus 4, so text 11 high gives 24.
		e.ItemHeight = Math.Max(l_size.Height, 20) + 4;
	}

	protected override void OnDrawItem(DrawItemEventArgs e)
	{
		bool l_selected = (e.State & DrawItemState.Selected) != 0;
		e.Graphics.FillRectangle(l_selected ? Brushes.LightSteelBlue : SystemBrushes.Menu, e.Bounds);
		int l_left = e.Bounds.Left + 4;
		// A check mark replaces the bitmap, so a checked bitmap item shows only the mark.
		if (Checked)
		{
			DrawCheckMark(e, 16, 16);
		}
		else if (VxMenuType == MENUTYPE.M_BITMAP && VxBitmap != null)
		{
			// The bitmap is centred vertically: with bounds 24 high and a 16-high bitmap it starts
			// 4 below the top.
			e.Graphics.DrawImage(VxBitmap, l_left, e.Bounds.Top + (e.Bounds.Height - VxBitmap.Height) / 2);
		}
		// The caption moves 18 pixels past the icon column even for a bitmap item whose bitmap is
		// null. Only unchecked items of other types start at Left + 4.
		if (Checked || VxMenuType == MENUTYPE.M_BITMAP)
		{
			l_left += 18;
		}
		TextRenderer.DrawText(e.Graphics, VxCaption, VxFont, new Point(l_left, e.Bounds.Top + 3), Color.Black);
	}
}

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		// Every item is given this one 7-point font.
		Font l_font = new Font(FontFamily.GenericSansSerif, 7f);
		// A 16 by 16 green circle serves as the shared bitmap.
		Bitmap l_bitmap = new Bitmap(16, 16);
		using (Graphics g = Graphics.FromImage(l_bitmap))
		{
			g.FillEllipse(Brushes.SeaGreen, 1, 1, 14, 14);
		}

		PaintedMenuItem l_open = new PaintedMenuItem("Bitmap", l_bitmap, l_font, XtendedMenuItem.MENUTYPE.M_BITMAP);
		PaintedMenuItem l_plain = new PaintedMenuItem("Checked, no bitmap", null, l_font, XtendedMenuItem.MENUTYPE.M_NOBITMAP);
		l_plain.Checked = true;
		l_plain.Click += (s, e) => l_plain.Checked = !l_plain.Checked;
		PaintedMenuItem l_more = new PaintedMenuItem("Submenu", null, l_font, XtendedMenuItem.MENUTYPE.M_SMENU);
		l_more.MenuItems.Add(new PaintedMenuItem("Inside the submenu", l_bitmap, l_font, XtendedMenuItem.MENUTYPE.M_BITMAP));
		l_more.MenuItems.Add(new PaintedMenuItem("Also inside", null, l_font, XtendedMenuItem.MENUTYPE.M_NOBITMAP));

		Form l_form = new Form();
		l_form.Text = "XtendedMenu example";
		l_form.Menu = new MainMenu(new MenuItem[] { l_open, l_plain, l_more });
		l_form.Width = 520;
		Application.Run(l_form);
	}
}
