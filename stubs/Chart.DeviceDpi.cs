// Stands in for Control.DeviceDpi of Windows' .NET Framework, which Mono's Windows Forms lacks:
// the DPI of the control's Graphics. Compiled into the program only where it is not built on Windows.
namespace Prideto.Diagnostics
{
    internal sealed partial class Chart
    {
        int DeviceDpi { get { using (var g = CreateGraphics()) return (int)g.DpiX; } }
    }
}
