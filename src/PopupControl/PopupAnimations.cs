using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaxscillaEditor.PopupControl
{
	/// <summary>
	/// Bit flags, so a direction can be combined with an effect. For example, Slide | TopToBottom
	/// equals 0x40004. The effect values start at 0x40000, so they never overlap the direction
	/// bits.
	/// </summary>
	[Flags]
	public enum PopupAnimations
	{
		/// <summary>
		/// No animation
		/// </summary>
		None = 0x00000,
		/// <summary>
		/// Uses a left to right animation
		/// </summary>
		LeftToRight = 0x00001,
		/// <summary>
		/// Uses a right to left animation
		/// </summary>
		RightToLeft = 0x00002,
		/// <summary>
		/// Uses a top to bottom animation
		/// </summary>
		TopToBottom = 0x00004,
		/// <summary>
		/// Uses a bottom to top animation
		/// </summary>
		BottomToTop = 0x00008,
		/// <summary>
		/// Uses an open center animation
		/// </summary>
		Center = 0x00010,
		/// <summary>
		/// Uses a slide animation
		/// </summary>
		Slide = 0x40000,
		/// <summary>
		/// Uses a blend animation
		/// </summary>
		Blend = 0x80000,
		/// <summary>
		/// Uses a roll animation
		/// </summary>
		Roll = 0x100000,
		/// <summary>
		/// Uses default system animation
		/// </summary>
		SystemDefault = 0x200000
	}
}
