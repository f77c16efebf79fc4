using System ;  
using System.Drawing ;
using System.Windows.Forms ;


namespace XtendedMenu
{
	/// <summary>
	/// Menu item that turns on owner drawing and keeps its own image, font, caption and menu type,
	/// each readable and writable through the Vx properties.
	/// </summary>
	public class XtendedMenuItem : MenuItem
	{
		public XtendedMenuItem()
		{
			// With OwnerDraw set, Windows Forms raises MeasureItem and DrawItem for this item
			// instead of painting it.
			OwnerDraw = true;		
		}
		/// <summary>
		/// Passes nothing to the base MenuItem, so the caption is kept only in m_Text and no Click
		/// handler is attached.
		/// </summary>
		public XtendedMenuItem (string f_itemname, Bitmap f_image, Font f_font, MENUTYPE f_menuType)
		{

			OwnerDraw = true;		
			m_Image = f_image;
			m_Font = f_font;
			m_Text = f_itemname;
			m_menuType = f_menuType;
		}
		/// <summary>
		/// The caption and handler also go to the base, so base Text and Click are set as well as
		/// m_Text.
		/// </summary>
		public XtendedMenuItem (string f_itemname, Bitmap f_image, EventHandler f_pE, Font f_font, MENUTYPE f_menuType) : base (f_itemname, f_pE )
		{
			OwnerDraw = true;		
			m_Image = f_image;
			m_Font = f_font;
			m_Text = f_itemname;
			m_menuType = f_menuType;
		}
		public enum  MENUTYPE
		{
			M_BITMAP   = 0,
			M_NOBITMAP = 1,
			M_SMENU    = 2,
		}
		protected void DrawCheckMark (DrawItemEventArgs e, int f_imgWidth, int f_imgHeight )
		{
			// Each of the seven columns below is a 3-pixel vertical black line; with bounds at
			// (0,0), column x=7 spans y=12..15 and column x=11 spans y=8..11.
			int topY = e.Bounds.Top + 8 ;
			int leftX = e.Bounds.Left + 5 ;
			Color c1 = Color.Black;
			Color c2 = Color.Gray;
			Color c3 = Color.White;
			Pen aPen1 = new Pen(c1,1);
			Pen aPen2 = new Pen(c2,1);
			Pen aPen3 = new Pen(c3,1);

			e.Graphics.DrawLine( aPen1, leftX,     topY + 2,  leftX, topY + 5 );
			e.Graphics.DrawLine( aPen1, leftX + 1, topY + 3,  leftX +1, topY + 6 );
			e.Graphics.DrawLine( aPen1, leftX + 2, topY + 4,  leftX +2, topY + 7 );
			e.Graphics.DrawLine( aPen1, leftX + 3, topY + 3,  leftX +3, topY + 6 );
			e.Graphics.DrawLine( aPen1, leftX + 4, topY + 2,  leftX +4, topY + 5 );
			e.Graphics.DrawLine( aPen1, leftX + 5, topY + 1,  leftX +5, topY + 4 );
			e.Graphics.DrawLine( aPen1, leftX + 6, topY ,     leftX +6, topY + 3 );			
			aPen1.Dispose();
			aPen2.Dispose();
			aPen3.Dispose();
		}
		public Bitmap	 	VxBitmap
		{
			get 
			{
				return m_Image;
			}
			set
			{ 
				m_Image = value;
			}
		}
		public Font VxFont 
		{
			get 
			{
				return m_Font;
			}
			set
			{ 
				m_Font = value;
			}
		}
		public string VxCaption
		{
			get 
			{
				return m_Text;
			}
			set
			{ 
				m_Text = value;
			}
		}
		public MENUTYPE VxMenuType
		{
			get
			{
				return m_menuType;
			}
			set
			{
				// Setting these values only stores them.
				m_menuType = value;
			}

		}
		private Bitmap  m_Image ;
		private Font    m_Font ;
		private string	m_Text ;
		private MENUTYPE m_menuType;
	}
}
