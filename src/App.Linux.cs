/*
 * Off Windows the XAML compiler cannot run, so App.xaml is not compiled and nothing writes
 * InitializeComponent. App.xaml declares the class and one template that is never shown (it only
 * names the app's types for the XAML compiler's type information), so loading it adds nothing the
 * program uses: the Linux build gets an empty InitializeComponent. The Windows build compiles
 * App.xaml instead.
 */
#if LINUX_BUILD
namespace Norrevel.Windows.Dev;

public sealed partial class App
{
    void InitializeComponent() { }
}
#endif
