/*
 * Shows the chosen best search result as one large button with a cover, a title, a kind caption
 * and a play circle. The constructor builds the layout once. Bind swaps in a card, chooses a round
 * cover for artists and a square one otherwise, and sets the text and dimming. Clicking, hovering
 * and the context menu all read the current card, so they follow the latest Bind.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

/// The best result's own large card at the top, distinct cover shaping and body metadata.
internal sealed class MusicSearchBest : Button
{
	private const double Art = 132;

	private MusicSearchCard? card;
	private readonly MusicCover square = new(Art, 264, 12, true);
	/// <summary>
	/// This differs from square only in its third argument, half of Art, and only one of the two is
	/// visible after Bind.
	/// </summary>
	private readonly MusicCover round = new(Art, 264, Art / 2, true);
	private readonly TextBlock title = new() { FontSize = 28, FontWeight = FontWeights.ExtraBold,
		Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
		MaxLines = 2, Margin = new Thickness(0, 14, 0, 0) };
	private readonly TextBlock caption = new() { FontSize = 14, Foreground = Theme.Sub,
		TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
	private readonly Border play = MusicBigCard.PlayCircle(52, 22);

	internal MusicSearchBest(Action<object> open, MusicMenuOpen menu)
	{
		Template = Theme.PlainButtonTemplate;
		Background = Theme.Surface2;
		BorderThickness = new Thickness(0);
		CornerRadius = new CornerRadius(16);
		Padding = new Thickness(24);
		MaxWidth = 640;
		HorizontalAlignment = HorizontalAlignment.Stretch;
		HorizontalContentAlignment = HorizontalAlignment.Stretch;
		var body = new StackPanel { Spacing = 4 };
		foreach (FrameworkElement cover in new FrameworkElement[] { square, round })
		{
			cover.HorizontalAlignment = HorizontalAlignment.Left;
			body.Children.Add(cover);
		}
		body.Children.Add(title);
		body.Children.Add(caption);
		var layer = new Grid();
		layer.Children.Add(body);
		play.HorizontalAlignment = HorizontalAlignment.Right;
		play.VerticalAlignment = VerticalAlignment.Bottom;
		play.Opacity = 0;
		layer.Children.Add(play);
		Content = layer;
		// The play circle shows on hover only for a playable hit and hides again on exit or
		// cancel.
		PointerEntered += (_, _) => play.Opacity = card?.Hit.Playable == true ? 1 : 0;
		PointerExited += (_, _) => play.Opacity = 0;
		PointerCanceled += (_, _) => play.Opacity = 0;
		Click += (_, _) => { if (card is { } value) open(value); };
		// Only track hits return a card to the context menu. Other kinds, or no card, return null.
		MusicMenu.RightClick(this, () => card?.Hit is { Kind: MusicSearchKind.Track } ? card : null, menu);
	}

	internal void Bind(MusicSearchCard? value)
	{
		card = value;
		// A null card leaves the previous cover and text in place, but click, hover and menu then
		// do nothing.
		if (value is not { } binding)
		{
			return;
		}
		var hit = binding.Hit;
		var artist = hit.Kind == MusicSearchKind.Artist;
		square.Visibility = artist ? Visibility.Collapsed : Visibility.Visible;
		round.Visibility = artist ? Visibility.Visible : Visibility.Collapsed;
		(artist ? round : square).Show(binding.Client, hit.View.Id, hit.Artwork);
		title.Text = hit.Title;
		var noun = artist ? "아티스트" : hit.Kind == MusicSearchKind.Album ? "앨범" : "곡";
		var meta = MusicSearchRow.Caption(hit);
		// Without metadata the caption is just the kind noun. Otherwise the metadata is joined to
		// it with " · ".
		caption.Text = meta.Length > 0 ? noun + " · " + meta : noun;
		// Hits that cannot be played are dimmed but can still be clicked open.
		Opacity = hit.Playable ? 1 : 0.55;
		AutomationProperties.SetName(this, hit.Title);
	}
}
