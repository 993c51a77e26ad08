/*
 * Builds one row of search results: cover art, then a title over a caption, plus a third "more"
 * column only when a menu callback is supplied. Bind can be called again on the same row,
 * replacing its content, the highlight for the best match and dimming for unplayable hits. The
 * menu button and right-click read the card field when used, so they see the card bound last.
 */
namespace Norrevel.Windows.Dev;

using System.Linq;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

internal sealed class MusicSearchRow : Grid {
	readonly MusicCover cover = new(46, 96, 8, true);
	readonly TextBlock title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold,
		Foreground = Theme.Ink, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
	readonly TextBlock caption = new() { FontSize = 13, Foreground = Theme.Sub,
		TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
	readonly Button? more;
	MusicSearchCard? card;

	internal MusicSearchRow(MusicMenuOpen? menu = null) {
		Height = 58; ColumnSpacing = 10; Padding = new(8, 0, 8, 0); CornerRadius = new(14);
		ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		cover.VerticalAlignment = VerticalAlignment.Center;
		Children.Add(cover);
		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
		text.Children.Add(title); text.Children.Add(caption);
		SetColumn(text, 1); Children.Add(text);
		if (menu is not null) {
			ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			// The lambda reads the field at click time rather than capturing a value, so rebinding
			// needs no rewiring, and before any Bind it yields null.
			more = MusicMenu.More(() => card, menu);
			SetColumn(more, 2); Children.Add(more);
			MusicMenu.RightClick(this, () => card, menu);
		}
	}

	/// <summary>
	/// A track by "A" on album "B" gives "A · B", and blank parts are dropped, so missing both
	/// yields "".
	/// </summary>
	internal static string Caption(MusicSearchHit hit) => hit.Kind switch {
		MusicSearchKind.Artist => MusicSearch.LibraryName(hit.View),
		MusicSearchKind.Album => hit.Album?.ArtistTitle ?? "",
		_ => string.Join(" · ", new[] { hit.Track?.Artist, hit.Album?.Title }
			.Where(x => !string.IsNullOrWhiteSpace(x))),
	};

	internal void Bind(MusicSearchCard value) {
		card = value; var hit = value.Hit;
		// Only rows built with a menu have this button, and only playable tracks show it.
		if (more is not null)
			more.Visibility = hit.Kind == MusicSearchKind.Track && hit.Playable
				? Visibility.Visible : Visibility.Collapsed;
		title.Text = hit.Title;
		caption.Text = Caption(hit);
		// Collapsing an empty caption leaves the title alone in the vertically centred stack.
		caption.Visibility = caption.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		cover.Show(value.Client, hit.View.Id, hit.Artwork);
		Background = value.Best ? Theme.Surface2 : Theme.Clear;
		Opacity = hit.Playable ? 1 : .55;
	}
}
