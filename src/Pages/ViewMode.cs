using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using SpaceMap.Interop;
using Windows.UI;

namespace SpaceMap.Pages;

/// <summary>
/// Values follow declaration order, Blocks = 0 to List = 3. Insert new modes at the end.
/// </summary>
internal enum ViewMode { Blocks, Rings, Layers, List }
