// Stand-in for the host program's on-screen keyboard (QUAVORIX.FrontEnd.UserInterface.Controls): key buttons that type into a TextBox.
using System;
using System.Drawing;
using System.Windows.Forms;
using QUAVORIX.FrontEnd.DataClasses;

namespace QUAVORIX.FrontEnd.UserInterface.Controls
{
	/// <summary>
	/// On-screen keyboard: digits, letters, '-', '.', '@', a space bar and a backspace key. A key types
	/// at the caret of TextBox (nothing while it is null) and gives the focus back to it.
	/// </summary>
	public class PosKeyboard : UserControl
	{
		public enum KeyboardType
		{
			General
		}

		/// <summary>Custom key assignments; the stand-in has none.</summary>
		public class KeyMapping
		{
		}

		private const string Backspace = "<-";
		private static readonly string[] Rows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM-.@" };

		public PosKeyboard()
		{
			SuspendLayout();
			foreach (string row in Rows)
			{
				foreach (char k in row)
					AddKey(k.ToString());
			}
			AddKey(Backspace);
			AddKey(" ");
			ResumeLayout(false);
		}

		public TextBox TextBox { get; set; }

		public KeyboardType KeybType { get; set; }

		public KeyMapping KeyMap { get; set; }

		public Color KeyColor { get; set; } = Color.White;

		/// <summary>Colour of the space and backspace keys.</summary>
		public Color FuncKeyColor { get; set; } = Color.Silver;

		public Color DiacriticKeyColor { get; set; }

		public Color DiacriticPopupColor { get; set; }

		/// <summary>Each row starts a third of a key further right than the one above.</summary>
		public bool IsIndented { get; set; }

		public bool ShowUnassignedKeys { get; set; }

		/// <summary>The layout is the same for every country.</summary>
		public void SetCountry(DbSystemParameters.CountryCodes country)
		{
		}

		private void AddKey(string key)
		{
			Button b = new Button { Text = key, TabStop = false, UseVisualStyleBackColor = false };
			b.Click += (s, e) => Type(key);
			Controls.Add(b);
		}

		private void Type(string key)
		{
			TextBox tb = TextBox;
			if (tb == null)
				return;
			int start = tb.SelectionStart;
			string text = tb.Text.Remove(start, tb.SelectionLength);
			if (key == Backspace)
			{
				if (tb.SelectionLength == 0 && start > 0)
					text = text.Remove(--start, 1);
			}
			else if (text.Length < tb.MaxLength)
			{
				text = text.Insert(start++, key);
			}
			tb.Text = text;
			tb.Focus();
			tb.Select(start, 0);
		}

		/// <summary>Lays the keys out in rows filling the control, with the space bar under the letters.</summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			int w = ClientSize.Width / 11, h = ClientSize.Height / (Rows.Length + 1);
			int i = 0;
			for (int r = 0; r < Rows.Length; r++)
			{
				int x = IsIndented ? r * w / 3 : 0;
				for (int c = 0; c < Rows[r].Length; c++)
					Place(Controls[i++], x + c * w, r * h, w, h, KeyColor);
			}
			Place(Controls[i++], 10 * w, 0, w, h, FuncKeyColor);
			Place(Controls[i], 2 * w, Rows.Length * h, 6 * w, h, FuncKeyColor);
		}

		private static void Place(Control key, int x, int y, int w, int h, Color color)
		{
			key.SetBounds(x + 2, y + 2, w - 4, h - 4);
			key.BackColor = color;
		}
	}
}
