/*
 * Checks that CApplicationSettings.ReadSetting reads values from the key named in REGPATH, under
 * the current user or, when m_PlaceToLocalMachine is set, under the local machine. The finally
 * block restores both static settings and deletes the test keys even when an assertion fails. The
 * second class checks the exact pixels of the check mark that DrawCheckMark paints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using XtendedMenu;

public class CApplicationSettingsTests
{
	private const string TestKey = "Software\\FlashUtilityTests\\Settings";

	[Fact]
	public void ReadSettingFindsStoredValuesUnderTheChosenHive()
	{
		string l_oldPath = CApplicationSettings.REGPATH;
		CApplicationSettings.REGPATH = TestKey;
		try
		{
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(TestKey))
			{
				k.SetValue("Port", "COM7");
			}
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(TestKey))
			{
				k.SetValue("Port", "COM3");
			}
			// A missing value gives the default when one is passed and null when none is.
			Assert.Equal("COM7", CApplicationSettings.ReadSetting("Port", "none"));
			Assert.Equal("none", CApplicationSettings.ReadSetting("Missing", "none"));
			Assert.Null(CApplicationSettings.ReadSetting("Missing"));

			CApplicationSettings.m_PlaceToLocalMachine = true;
			Assert.Equal("COM3", CApplicationSettings.ReadSetting("Port", "none"));

			CApplicationSettings.REGPATH = TestKey + "\\Absent";
			// A key that does not exist also gives null.
			Assert.Null(CApplicationSettings.ReadSetting("Port"));
		}
		finally
		{
			CApplicationSettings.m_PlaceToLocalMachine = false;
			CApplicationSettings.REGPATH = l_oldPath;
			Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
			Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
		}
	}
}

public class XtendedMenuItemTests
{
	private class CheckedItem : XtendedMenuItem
	{
		public void Mark(DrawItemEventArgs e) { DrawCheckMark(e, 0, 0); }
	}

	[Fact]
	public void DrawCheckMarkDrawsTheVFiveRightAndEightDown()
	{
		using (Bitmap l_bmp = new Bitmap(40, 30))
		using (Graphics g = Graphics.FromImage(l_bmp))
		{
			g.Clear(Color.White);
			// With bounds at (10, 4) and offsets of 0, the mark starts at (15, 12), 5 to the right
			// and 8 down.
			new CheckedItem().Mark(new DrawItemEventArgs(g, SystemFonts.MenuFont, new Rectangle(10, 4, 30, 20), 0, DrawItemState.Checked));
			int x = 15, y = 12;
			Func<int, int, bool> black = (px, py) => l_bmp.GetPixel(px, py).ToArgb() == Color.Black.ToArgb();
			// For each of the 7 columns, l_top gives the row where its 4 black pixels start, which
			// traces the V shape.
			int[] l_top = { 2, 3, 4, 3, 2, 1, 0 };
			for (int col = 0; col < 7; col++)
			{
				// The pixel above and the pixel below each 4-pixel run must be white.
				Assert.False(black(x + col, y + l_top[col] - 1));
				for (int row = 0; row < 4; row++)
				{
					Assert.True(black(x + col, y + l_top[col] + row), "column " + col + " row " + row);
				}
				Assert.False(black(x + col, y + l_top[col] + 4));
			}
			// The pixels just outside the mark on the left and right must stay white.
			Assert.False(black(x - 1, y + 3));
			Assert.False(black(x + 7, y + 1));
		}
	}
}
