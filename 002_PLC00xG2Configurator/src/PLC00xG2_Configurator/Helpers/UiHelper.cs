/*
 * Provides static helpers for a WPF window: running work on a background task or on the UI
 * dispatcher, searching byte arrays, parsing numbers leniently, and walking the visual tree.
 * RunInBackground and RunOnUiThread wrap the action in a small invocation object, which can hold
 * an optional lock for the whole run. FindParent is the building block for the two focus helpers,
 * which climb from one ContentControl ancestor to the next until one carries an attached focus
 * target.
 */
namespace PLC00xG2_Configurator.Helpers
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;

    internal partial class UiHelper
    {
	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static void RunInBackground(
		    Action action,
		    object lockObject = null)
	    {
		    // Each call gets its own invocation object, so concurrent calls share nothing except a
		    // lock object the caller passes in.
		    UiHelper.BackgroundInvocation o = new UiHelper.BackgroundInvocation();
		    o.lockObject = lockObject;
		    o.method = action;
		    // LongRunning hints that the task should not tie up a thread-pool worker. The task is
		    // not returned, so the caller cannot await it or observe its exceptions.
		    Task.Factory.StartNew(new Action(o.Run), TaskCreationOptions.LongRunning);
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static void RunOnUiThread(
		    Action action,
		    object lockObject = null)
	    {
		    UiHelper.DispatcherInvocation o = new UiHelper.DispatcherInvocation();
		    o.lockObject = lockObject;
		    o.method = action;
		    Application application = Application.Current;
		    // With no Application or dispatcher, the action runs at once on the calling thread,
		    // and lockObject is not taken in that path.
		    if (application == null || application.Dispatcher == null)
		    {
			    o.method();
			    return;
		    }
		    // Invoke blocks the caller until the action has finished on the UI thread.
		    application.Dispatcher.Invoke(new Action(o.Run), new object[0]);
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static int IndexOf(
		    object buffer,
		    int startIndex,
		    object pattern,
		    int patternOffset)
	    {
		    // Both arguments must be byte arrays. With patternOffset 0 and a 4-byte pattern,
		    // patternEnd is 4 and the last start tried is buffer.Length - 4.
		    int patternEnd = ((Array)pattern).Length - patternOffset;
		    int lastStart = ((Array)buffer).Length - patternEnd;
		    // If the pattern is longer than the buffer, lastStart is negative, the loop never
		    // runs, and -1 is returned.
		    for (int start = startIndex; start <= lastStart; start++)
		    {
			    int i = patternOffset;
			    // This compares pattern[i] with buffer[start + i] for i from patternOffset up to,
			    // but not including, patternEnd.
			    while (i < patternEnd && ((byte[])pattern)[i] == ((byte[])buffer)[start + i])
			    {
				    i++;
			    }
			    if (i == patternEnd)
			    {
				    return start;
			    }
		    }
		    return -1;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static double ParseDouble(
		    object text,
		    double defaultValue)
	    {
		    double num;
		    // The first culture that parses the text wins: current culture, then the named
		    // culture, then invariant. A null string fails all three and yields defaultValue.
		    if (double.TryParse((string)text, NumberStyles.Any, CultureInfo.CurrentCulture, out num))
		    {
			    return num;
		    }
		    if (double.TryParse((string)text, NumberStyles.Any, CultureInfo.GetCultureInfo("ar-DZ"), out num))
		    {
			    return num;
		    }
		    if (double.TryParse((string)text, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
		    {
			    return num;
		    }
		    return defaultValue;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static int ParseInt(
		    object text,
		    int defaultValue)
	    {
		    int num;
		    // NumberStyles.Any includes AllowDecimalPoint, so "12.0" parses as 12 but "12.5" fails
		    // every culture.
		    if (int.TryParse((string)text, NumberStyles.Any, CultureInfo.CurrentCulture, out num))
		    {
			    return num;
		    }
		    if (int.TryParse((string)text, NumberStyles.Any, CultureInfo.GetCultureInfo("ar-DZ"), out num))
		    {
			    return num;
		    }
		    if (int.TryParse((string)text, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
		    {
			    return num;
		    }
		    return defaultValue;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static T FindParent<T>(
		    object child) where T : DependencyObject
	    {
		    // The search starts at the parent, so the child itself is never returned even if it is
		    // a T.
		    DependencyObject dependencyObject = VisualTreeHelper.GetParent((DependencyObject)child);
		    if (dependencyObject == null)
		    {
			    // This is reached at the root of the visual tree, so the result is null when no
			    // ancestor is a T.
			    return default(T);
		    }
		    T result = dependencyObject as T;
		    if (result == null)
		    {
			    result = UiHelper.FindParent<T>(dependencyObject);
		    }
		    return result;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static bool UpdateTextSource(
		    object element)
	    {
		    BindingExpression expression = ((FrameworkElement)element).GetBindingExpression(TextBox.TextProperty);
		    // This needs a binding on TextBox.TextProperty. A binding that currently fails
		    // validation is left unpushed and false is returned.
		    if (expression.HasError)
		    {
			    return false;
		    }
		    expression.UpdateSource();
		    return true;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static void FocusPreferredElement(
		    object element,
		    out bool focused)
	    {
		    ContentControl contentControl = UiHelper.FindParent<ContentControl>(element as DependencyObject);
		    if (contentControl == null)
		    {
			    focused = false;
			    return;
		    }
		    FrameworkElement frameworkElement = contentControl.GetValue(PLC00xG2_Configurator.Infrastructure.Attachable_Properties.FocusedElementProperty) as FrameworkElement;
		    if (frameworkElement == null)
		    {
			    // When the nearest ContentControl has no focus target set, the search continues
			    // from that control to the next ContentControl further up.
			    UiHelper.FocusPreferredElement(contentControl, out focused);
			    return;
		    }
		    // The return value of Focus is ignored, so focused is true even if focus could not be
		    // taken.
		    frameworkElement.Focus();
		    focused = true;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public static void FocusDefaultElement(
		    object element,
		    out bool focused)
	    {
		    ContentControl contentControl = UiHelper.FindParent<ContentControl>(element as DependencyObject);
		    if (contentControl == null)
		    {
			    focused = false;
			    return;
		    }
		    FrameworkElement frameworkElement = contentControl.GetValue(PLC00xG2_Configurator.Infrastructure.Attachable_Properties.DefaultFocusedElementProperty) as FrameworkElement;
		    if (frameworkElement == null)
		    {
			    // Same upward climb as FocusPreferredElement, but it reads
			    // DefaultFocusedElementProperty instead.
			    UiHelper.FocusDefaultElement(contentControl, out focused);
			    return;
		    }
		    frameworkElement.Focus();
		    focused = true;
	    }

	    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	    public UiHelper()
	    {
		    StartupSupport.StartupStub.Initialize();
		    mc(this);
	    }

	    private sealed class BackgroundInvocation
	    {
		    public object lockObject;

		    public Action method;

		    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		    public BackgroundInvocation()
		    {
			    StartupSupport.StartupStub.Initialize();
		    }

		    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		    internal void Run()
		    {
			    // When a lock object is shared, runs using it are serialized with any other code
			    // that locks the same object.
			    if (this.lockObject == null)
			    {
				    this.method();
				    return;
			    }
			    lock (this.lockObject)
			    {
				    this.method();
			    }
		    }
	    }

	    private sealed class DispatcherInvocation
	    {
		    public object lockObject;

		    public Action method;

		    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		    public DispatcherInvocation()
		    {
			    StartupSupport.StartupStub.Initialize();
		    }

		    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		    internal void Run()
		    {
			    // Holding the lock here means a background action with the same lock object cannot
			    // run while the UI action runs.
			    if (this.lockObject == null)
			    {
				    this.method();
				    return;
			    }
			    lock (this.lockObject)
			    {
				    this.method();
			    }
		    }
	    }
    }
}
