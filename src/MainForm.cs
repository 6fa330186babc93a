/*
 * Shows a borderless 400x60 black window with an "Installing" label and a progress bar drawn from
 * the public percent field, which the patch thread in Program writes. A 100 ms timer invalidates
 * the form so OnPaint redraws the latest value. At runtime the Load event sets Program.wait, which
 * releases the waiting patch thread only once MainForm.instance exists.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace Updater
{
	public class MainForm : Form
	{
		/// <summary>
		/// Fraction from 0 to 1; for example, 0.5 draws a half-filled bar labelled "50%".
		/// </summary>
		public double percent;
		public static MainForm instance;
		private IContainer components;
		private System.Windows.Forms.Timer timer;
		
		public MainForm()
		{
			MainForm.instance = this;
			this.InitializeComponent();
			if (LicenseManager.UsageMode == LicenseUsageMode.Runtime) {
				this.Load += delegate {
					Program.wait.Set();
				};
			}
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);
			using var font = new Font (FontFamily.GenericSansSerif, 10);
			var graph = e.Graphics;
			var percent_str = Math.Round (percent * 100).ToString () + "%";
			var percent_size = e.Graphics.MeasureString (percent_str, font);
			RectangleF percent_rect = new RectangleF (11 + (378 - percent_size.Width) / 2, 32, 378, 18);
			graph.DrawString ("Installing", font, Brushes.White, 10, 10);
			graph.FillRectangle (Brushes.White, 10, 30, 380, 20);
			graph.FillRectangle (Brushes.Black, 11f, 31f, (float)(378 * percent), 18f);
			// The label is drawn twice under complementary clips: white over the filled black part
			// and black over the white rest. At 0.25 the split falls near x = 105.
			graph.SetClip (new Rectangle (11, 31, (int)(378 * percent), 18));
			graph.DrawString (percent_str, font, Brushes.White, percent_rect);
			graph.SetClip (new Rectangle (11 + (int)(378 * percent), 31, (int)(378 * (1.0 - percent)), 18));
			graph.DrawString (percent_str, font, Brushes.Black, percent_rect);
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			this.timer.Enabled = true;
			this.timer.Interval = 100;
			this.timer.Tick += delegate {
				this.Invalidate();
			};
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(400, 60);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Updater";
			this.ResumeLayout(false);
		}
	}
}
