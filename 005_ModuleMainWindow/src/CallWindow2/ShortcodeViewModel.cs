/*
 * Wraps an IShortcode as a searchable content item by copying its fields once into the base item's
 * display lines: code as title, title as subtitle, then both default values.
 */
using System;

using Welnolin;
using Welnolin.CommonControls;

using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
	public class ShortcodeViewModel : ContentItemBaseViewModel
				, IContentSearch
				, IEntity
	{
		private IShortcode _shortcode;

		/// <summary>
		/// A null shortcode throws at once. Later changes to the shortcode are not reflected,
		/// because its fields are copied here only.
		/// </summary>
		public ShortcodeViewModel(IShortcode shortcode)
		{
			_shortcode = shortcode
						?? throw new ArgumentNullException(nameof(shortcode));

			ObjectId = shortcode.ObjectId;

			Title       = shortcode.Code;
			Subtitle    = shortcode.Title;

			SubSubtitle = shortcode.DefaultValue1;
			SubSubSubtitle = shortcode.DefaultValue2;
		}

		public ContentItemType ContentType => ContentItemType.Shortcode;
	}
}
