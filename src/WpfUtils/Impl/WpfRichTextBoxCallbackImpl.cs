/*
 * Ties WpfTextCallback notifications (focus gained or lost, left button down, key down) to a
 * native WpfRichTextBoxImpl; each override returns at once, so these events have no effect here.
 */
using System;
using Prognoz.P5.WPF.Utils.Text;

namespace WpfUtils.Impl
{
	internal class WpfRichTextBoxCallbackImpl : Prognoz.P5.WPF.Utils.Text.WpfTextCallback
	{
		unsafe private WpfRichTextBoxImpl* richTextBox;

		/// <summary>
		/// Stores the caller's pointer as given, with no null check.
		/// </summary>
		public unsafe WpfRichTextBoxCallbackImpl(WpfRichTextBoxImpl * richTextBox)
		{
			this.richTextBox = richTextBox;
		}

		public override void OnGotFocus(IntPtr Handle)
		{
		}

		public override void OnLostFocus(IntPtr Handle)
		{
		}

		public override void OnLButtonDown()
		{
		}

		public override void OnKeyDown(int Key)
		{
		}
	}
}
