/*
 * A button tied to one live channel that runs the playback callback it was given, either on click
 * or when Activate is called directly.
 */
namespace Norrevel.Windows.Dev;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

internal sealed class LiveChannelButton : Button {
    private readonly Func<Task> play;

    internal LiveChannel Channel { get; }

    internal LiveChannelButton(LiveChannel channel, Func<Task> play) {
        Channel = channel;
        this.play = play;
        Click += async (_, _) => await Activate();
    }

    internal Task Activate() => play();
}
