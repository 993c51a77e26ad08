/*
 * Holds card width and height as dependency properties so that bound layouts update when they
 * change; the defaults are 174 by 261.
 */
using Microsoft.UI.Xaml;

namespace Norrevel.Windows.Dev;

public sealed class PosterMetrics : DependencyObject
{
	public double CardWidth
	{
		get => (double)GetValue(CardWidthProperty);
		set => SetValue(CardWidthProperty, value);
	}

	public double CardHeight
	{
		get => (double)GetValue(CardHeightProperty);
		set => SetValue(CardHeightProperty, value);
	}

	public static readonly DependencyProperty CardWidthProperty
		= DependencyProperty.Register(nameof(CardWidth), typeof(double),
			typeof(PosterMetrics), new PropertyMetadata(174d));

	public static readonly DependencyProperty CardHeightProperty
		= DependencyProperty.Register(nameof(CardHeight), typeof(double),
			typeof(PosterMetrics), new PropertyMetadata(261d));
}
