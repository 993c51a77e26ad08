/*
 * The device form sent as X-Norrevel-Form with every API and socket request. The Windows client
 * runs on desktops and laptops only.
 */
namespace Norrevel.Windows.Dev;

internal static class DeviceForm
{
    internal static string Current => "desktop";
}
