/*
 * Binds a WpfSimpleTextEditorCallback to the native WpfSimpleTextEditorImpl pointer passed to its
 * constructor; it overrides no callback members.
 */
using Prognoz.P5.WPF.Utils.Text;

namespace WpfUtils.Impl
{
	internal class WpfSimpleTextEditorCallbackImpl : Prognoz.P5.WPF.Utils.Text.WpfSimpleTextEditorCallback
	{
		unsafe private WpfSimpleTextEditorImpl* editor;

		public unsafe WpfSimpleTextEditorCallbackImpl(WpfSimpleTextEditorImpl * editor)
		{
			this.editor = editor;
		}
	}
}
