/*
 * Decides whether this process is the first in the user session by creating a named mutex. It also
 * opens a shared auto-reset event that a later launch sets to signal the owning process.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Norrevel.Windows.Dev;

static class SingleInstance
{
    internal static EventWaitHandle Activation;
    // Held for the life of the process: a collected mutex would release the name to a second
    // instance.
    static Mutex mutex;
    internal static bool Enter(bool activate)
    {
        var name = "Local\\Norrevel.Music.Dev";
        bool owner; mutex = new Mutex(true, name, out owner);
        Activation = new(false, EventResetMode.AutoReset, name + ".Activate");
        // Auto-reset means each Set releases one wait once.
        if (!owner && activate) Activation.Set();
        return owner;
    }
}
