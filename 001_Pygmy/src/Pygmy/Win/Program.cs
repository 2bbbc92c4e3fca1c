using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Pygmy.Win;

/// <summary>The entry point a markup-compiled app would have generated.</summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(callbackParams =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
