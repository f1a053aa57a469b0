/*
 * Draws a control whose filled width is Value/Maximum of its client width, with its Text centred
 * on top; setting Maximum re-clamps Value, and every change to Value or Text invalidates so
 * OnPaint redraws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinProgressBar
{
	/// <summary>
	/// Progress bar that draws the part Value / Maximum filled (the minimum is 0) and its Text over
	/// the bar.
	/// </summary>
	public class UltraProgressBar : Control
	{
		private int maximum = 100;
		private int value;

		public UltraProgressBar()
		{
			this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		}

		public int Maximum
		{
			get { return this.maximum; }
			set
			{
				this.maximum = Math.Max(0, value);
				// Re-clamps the current value to the new maximum: with Value 80, setting Maximum
				// to 50 leaves Value 50.
				this.Value = this.value;
			}
		}

		/// <summary>
		/// A value outside 0 to Maximum is clamped.
		/// </summary>
		public int Value
		{
			get { return this.value; }
			set
			{
				this.value = Math.Max(0, Math.Min(this.maximum, value));
				this.Invalidate();
			}
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			this.Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle bounds = this.ClientRectangle;
			e.Graphics.FillRectangle(SystemBrushes.Control, bounds);
			// A Maximum of 0 leaves the bar empty and avoids dividing by zero.
			if (this.maximum > 0) {
				// Multiplies in long so that a large width times a large value cannot overflow
				// int: width 200, value 30 and maximum 100 give 60 pixels.
				int width = (int)((long)bounds.Width * this.value / this.maximum);
				e.Graphics.FillRectangle(Brushes.LimeGreen, bounds.X, bounds.Y, width, bounds.Height);
			}
			ControlPaint.DrawBorder(e.Graphics, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
			TextRenderer.DrawText(e.Graphics, this.Text, this.Font, bounds, this.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
