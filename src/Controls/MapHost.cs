using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Interop;
using SpaceMap.Models;
using System;
using Windows.System;
using Windows.UI.Core;

namespace SpaceMap.Controls;

/// <summary>
/// Hosts the core's map view: makes it for the control's size and scale, hands it real and
/// injected input in DIPs, and passes on the events that input raised.
/// </summary>
public sealed unsafe partial class MapHost : UserControl
{
    /// <summary>
    /// Windows' default double-click rectangle; the second press must land this close to the first.
    /// </summary>
    private const double DoubleClickDips = 4;

    private XamlRoot? root;
    private long pressedAt;
    private Windows.Foundation.Point pressedWhere;
    private int pressedButton = -1;
    private int pressClicks;

    public MapHost()
    {
        // Transparent, not empty: an empty control lets the pointer through.
        Content = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
        IsTabStop = true;
        Loaded += OnLoaded;
        Unloaded += (_, _) => Release();
        SizeChanged += (_, _) => Fit();
        PointerMoved += (_, e) => OnPointer(e, Sm.PointerMove);
        PointerPressed += (_, e) => OnPointer(e, Sm.PointerDown);
        PointerReleased += (_, e) => OnPointer(e, Sm.PointerUp);
        PointerExited += (_, e) => OnPointer(e, Sm.PointerLeave);
        PointerCanceled += (_, e) => OnPointer(e, Sm.PointerCancel);
        // A capture lost mid-drag (a dialog, Alt+Tab) ends the gesture as a cancel would.
        PointerCaptureLost += (_, e) => OnPointer(e, Sm.PointerCancel);
        PointerWheelChanged += (_, e) => OnPointer(e, Sm.PointerWheel);
        KeyDown += OnKeyDown;
    }

    /// <summary>The window the view draws into; MainWindow sets it before any page loads.</summary>
    internal static nint WindowHandle { get; set; }

    /// <summary>Scripted runs: real pointer input is dropped, injected input still goes.</summary>
    internal bool IgnoreMouse { get; set; }

    /// <summary>The native view, 0 when there is none.</summary>
    internal nint View { get; private set; }

    internal double WidthDip => ActualWidth;

    internal double HeightDip => ActualHeight;

    /// <summary>A new view exists: the page hands it tree, diff, marks, theme and options again.</summary>
    internal event Action? ViewCreated;

    /// <summary>Each event the view raised, in order, right after the input that raised it.</summary>
    internal event Action<SmViewEvent>? ViewEvent;

    internal void InjectPointer(int kind, float x, float y, int button = 0, int clicks = 0)
        => Send(new SmPointerEvent { Kind = kind, X = x, Y = y, Button = button, Clicks = clicks });

    internal void InjectKey(int key, uint modifiers) => Key(key, modifiers);

    internal void Settle()
    {
        if (View != 0)
        {
            Native.ViewSettle(View);
        }
    }

    /// <summary>The view's own picture of the map; false, logged, when there is none.</summary>
    internal bool Screenshot(string path)
    {
        if (View != 0 && Native.ViewScreenshot(View, path) == Sm.Ok)
        {
            return true;
        }
        Log.Warn($"map screenshot refused: {(View == 0 ? "there is no map view" : NativeStrings.LastError())}");
        return false;
    }

    /// <summary>Frees the view (window closing, or the control unloaded).</summary>
    internal void Release()
    {
        if (root != null)
        {
            root.Changed -= OnRootChanged;
            root = null;
        }
        if (View != 0)
        {
            Native.ViewFree(View);
            View = 0;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (root == null)
        {
            root = XamlRoot;
            root.Changed += OnRootChanged;
        }
        Fit();
    }

    // The scale changes when the window moves to a display of another DPI.
    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs e) => Fit();

    private static uint Px(double dips, double scale) => (uint)Math.Max(0, Math.Round(dips * scale));

    /// <summary>Makes the view once the control has a size, and resizes it after.</summary>
    private void Fit()
    {
        if (root == null || !IsLoaded)
        {
            return;
        }
        double scale = root.RasterizationScale;
        if (View != 0)
        {
            Native.ViewResize(View, Px(ActualWidth, scale), Px(ActualHeight, scale), (float)scale);
            return;
        }
        if (!(ActualWidth > 0) || !(ActualHeight > 0))
        {
            return;
        }
        var desc = new SmViewDesc
        {
            SurfaceKind = Sm.SurfaceHwnd,
            NativeHandle = WindowHandle,
            WidthPx = Px(ActualWidth, scale),
            HeightPx = Px(ActualHeight, scale),
            Scale = (float)scale,
            Vsync = 1,
        };
        View = Native.ViewCreate(&desc);
        if (View == 0)
        {
            Log.Error($"map view: {NativeStrings.LastError()}");
            return;
        }
        SmViewStatus s;
        Native.ViewStatus(View, &s);
        Log.Info($"map view: {NativeStrings.Fixed(s.Renderer, 64)} on {NativeStrings.Fixed(s.Adapter, 128)}, " +
            $"{s.WidthPx} x {s.HeightPx} px at {s.Scale:0.##}");
        ViewCreated?.Invoke();
    }

    private void OnPointer(PointerRoutedEventArgs e, int kind)
    {
        if (IgnoreMouse)
        {
            return;
        }
        var point = e.GetCurrentPoint(this);
        var p = point.Position;
        int button = point.Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 1,
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 2,
            _ => 0,
        };
        if (kind == Sm.PointerDown)
        {
            // The second press of a double click: same button, within the system's time and a few DIPs.
            long now = Environment.TickCount64;
            bool second = pressClicks == 1 && button == pressedButton && now - pressedAt <= Win32.GetDoubleClickTime()
                && Math.Abs(p.X - pressedWhere.X) <= DoubleClickDips && Math.Abs(p.Y - pressedWhere.Y) <= DoubleClickDips;
            pressClicks = second ? 2 : 1;
            pressedAt = now;
            pressedWhere = p;
            pressedButton = button;
            CapturePointer(e.Pointer);
            Focus(FocusState.Pointer);
        }
        int clicks = kind is Sm.PointerDown or Sm.PointerUp ? pressClicks : 0;
        Send(new SmPointerEvent
        {
            Kind = kind,
            X = (float)p.X,
            Y = (float)p.Y,
            Button = button,
            Modifiers = Mods(),
            WheelDx = point.Properties.IsHorizontalMouseWheel ? point.Properties.MouseWheelDelta : 0,
            WheelDy = point.Properties.IsHorizontalMouseWheel ? 0 : point.Properties.MouseWheelDelta,
            PointerType = (int)e.Pointer.PointerDeviceType,
            Clicks = clicks,
        });
        // Released only after the Up is sent: the release raises PointerCaptureLost at once, and
        // the Cancel it sends would drop the press before the view saw the Up.
        if (kind == Sm.PointerUp)
        {
            ReleasePointerCapture(e.Pointer);
        }
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Tab is not the map's: it stays with XAML's focus navigation.
        int key = e.Key switch
        {
            VirtualKey.Left => Sm.KeyLeft,
            VirtualKey.Right => Sm.KeyRight,
            VirtualKey.Up => Sm.KeyUp,
            VirtualKey.Down => Sm.KeyDown,
            VirtualKey.Enter => Sm.KeyEnter,
            VirtualKey.Space => Sm.KeySpace,
            VirtualKey.Escape => Sm.KeyEscape,
            VirtualKey.Back => Sm.KeyBackspace,
            VirtualKey.Home => Sm.KeyHome,
            VirtualKey.End => Sm.KeyEnd,
            VirtualKey.Add => Sm.KeyPlus,
            VirtualKey.Subtract => Sm.KeyMinus,
            VirtualKey.Application => Sm.KeyContextMenu,
            VirtualKey.Q => Sm.KeyRotateLeft,
            VirtualKey.E => Sm.KeyRotateRight,
            _ => Sm.KeyNone,
        };
        if (key != Sm.KeyNone)
        {
            e.Handled = Key(key, Mods());
        }
    }

    /// <summary>True when the view took the key.</summary>
    private bool Key(int key, uint modifiers)
    {
        if (View == 0)
        {
            return false;
        }
        var e = new SmKeyEvent { Kind = 0, Key = key, Modifiers = modifiers };
        bool took = Native.ViewKey(View, &e) > 0;
        Drain();
        return took;
    }

    private void Send(SmPointerEvent e)
    {
        if (View == 0)
        {
            return;
        }
        Native.ViewPointer(View, &e);
        Drain();
    }

    // A handler may release the view, so View is read again before each call.
    private void Drain()
    {
        SmViewEvent e;
        while (View != 0 && Native.ViewNextEvent(View, &e) == 1)
        {
            ViewEvent?.Invoke(e);
        }
    }

    private static uint Mods()
    {
        static bool Down(VirtualKey k) => InputKeyboardSource.GetKeyStateForCurrentThread(k).HasFlag(CoreVirtualKeyStates.Down);
        return (Down(VirtualKey.Shift) ? Sm.ModShift : 0) | (Down(VirtualKey.Control) ? Sm.ModCtrl : 0)
            | (Down(VirtualKey.Menu) ? Sm.ModAlt : 0);
    }
}
