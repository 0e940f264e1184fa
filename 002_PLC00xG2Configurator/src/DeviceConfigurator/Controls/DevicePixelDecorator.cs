/*
 * Cancels the display's DPI scaling for its content, so one layout unit of the child lands on one
 * device pixel. The constructor registers OnLoaded, which reads the device transform of the window
 * hosting the element, inverts it into a scale transform, freezes it if it can and sets it as the
 * layout transform. Each static helper casts its object argument to a WPF type and makes one
 * property access or call.
 */
namespace DeviceConfigurator.Controls
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using System.ComponentModel;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// A Decorator that scales up or down to the pixel size of the display.
  /// </summary>
  partial class DevicePixelDecorator : Decorator
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DevicePixelDecorator()
    {
      EnsureRuntimeInitialized();
      AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL(this);
      // Scaling waits for Loaded because PresentationSource.FromVisual yields null for an element
      // not yet connected to a window, so the device transform cannot be read in the constructor.
      AddLoadedHandler(this, new RoutedEventHandler(OnLoaded));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnLoaded(object sender, RoutedEventArgs e)
    {
      var pixelMatrix = GetTransformToDevice(GetCompositionTarget(GetPresentationSource(this)));
      // M11 and M22 are the horizontal and vertical device scales; at 144 DPI both are 1.5, giving
      // factors of about 0.667, so a 300-unit child is laid out at 200 units, which the device
      // transform draws as 300 pixels.
      ScaleTransform scaleTransform = new ScaleTransform(1.0 / pixelMatrix.M11, 1.0 / pixelMatrix.M22);

      if (CanFreeze(scaleTransform))
      {
        Freeze((object)scaleTransform);
      }

      // LayoutTransform, unlike RenderTransform, applies before measure and arrange, so the parent
      // reserves the scaled size.
      SetLayoutTransform((object)this, scaleTransform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void EnsureRuntimeInitialized()
    {
      StartupSupport.StartupStub.Initialize();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
        internal static LicenseUsageMode GetUsageMode()
    {
      return LicenseManager.UsageMode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddLoadedHandler(object element, object handler)
    {
      ((FrameworkElement)element).Loaded += (RoutedEventHandler)handler;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AlwaysTrue()
    {
      return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AlwaysFalse()
    {
      return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetPresentationSource(object visual)
    {
      return PresentationSource.FromVisual((Visual)visual);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetCompositionTarget(object source)
    {
      return ((PresentationSource)source).CompositionTarget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Matrix GetTransformToDevice(object target)
    {
      return ((CompositionTarget)target).TransformToDevice;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool CanFreeze(object freezable)
    {
      return ((Freezable)freezable).CanFreeze;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Freeze(object freezable)
    {
      ((Freezable)freezable).Freeze();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetLayoutTransform(object element, object transform)
    {
      ((FrameworkElement)element).LayoutTransform = (Transform)transform;
    }
  }
}
