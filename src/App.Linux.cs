/*
 * Off Windows the XAML compiler cannot run, so App.xaml is not compiled and nothing writes
 * InitializeComponent. App.xaml declares nothing but the class, so loading it adds nothing: the
 * Linux build gets an empty InitializeComponent. The Windows build compiles App.xaml instead.
 */
#if LINUX_BUILD
namespace Norrevel.Windows.Dev;

public sealed partial class App
{
    void InitializeComponent() { }
}
#endif
