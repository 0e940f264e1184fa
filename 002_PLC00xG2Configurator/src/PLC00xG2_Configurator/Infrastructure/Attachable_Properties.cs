/*
 * Declares four WPF attached properties and their get/set accessors. Two hold an input element
 * meant for focus, one holds a boolean trigger, and one switches off right-button release on a
 * TextBox. The two focus properties reject any owner that is not a ContentControl when their value
 * changes. The right-click property adds or removes a handler that marks the tunnelling release
 * event as handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PLC00xG2_Configurator.Infrastructure
{
    internal class Attachable_Properties
    {
        /// <summary>
        /// Defaults to null, and the change callback runs each time the effective value changes.
        /// </summary>
        public static readonly DependencyProperty DefaultFocusedElementProperty =
            DependencyProperty.RegisterAttached("DefaultFocusedElement", typeof(IInputElement), typeof(Attachable_Properties), new FrameworkPropertyMetadata(null, DefaultFocusedElementProperty_Changed));

        public static IInputElement GetDefaultFocusedElement(DependencyObject obj)
        {
            return (IInputElement)obj.GetValue(DefaultFocusedElementProperty);
        }

        public static void SetDefaultFocusedElement(DependencyObject obj, IInputElement value)
        {
            obj.SetValue(DefaultFocusedElementProperty, value);
        }

        /// <summary>
        /// Will be called when the <see cref="DefaultFocusedElementProperty" /> will be changed.
        /// </summary>
        /// <param name="d">The <see cref="DependencyObject" /> that owns the attached <see cref="DefaultFocusedElementProperty" /> property.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing all information about the <see cref="DefaultFocusedElementProperty" /> change.</param>
        public static void DefaultFocusedElementProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The check runs only on a change, so a default null on any element never throws;
            // setting the property on, for example, a Grid raises InvalidOperationException.
            if (!(d is ContentControl))
            {
                throw new InvalidOperationException("The property is only compatible with ContentControl elements As Window.");
            }

            // This writes back the value the property already holds, so WPF sees no change and
            // does not call this callback again.
            d.SetValue(DefaultFocusedElementProperty, e.NewValue);
        }

        public static readonly DependencyProperty BooleanTriggerProperty =
            DependencyProperty.RegisterAttached("BooleanTrigger", typeof(bool), typeof(Attachable_Properties), new UIPropertyMetadata(false, BooleanTriggerProperty_Changed));

        /// <summary>
        /// Same rules as DefaultFocusedElement: a null default and a ContentControl-only change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty FocusedElementProperty = DependencyProperty.RegisterAttached("FocusedElement", typeof(IInputElement), typeof(Attachable_Properties), new FrameworkPropertyMetadata(null, FocusedElementProperty_Changed));

        public static IInputElement GetFocusedElement(DependencyObject obj)
        {
            return (IInputElement)obj.GetValue(FocusedElementProperty);
        }

        public static void SetFocusedElement(DependencyObject obj, IInputElement value)
        {
            obj.SetValue(FocusedElementProperty, value);
        }

        public static void FocusedElementProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ContentControl))
            {
                throw new InvalidOperationException("The property is only compatible with ContentControl elements As Window.");
            }

            d.SetValue(FocusedElementProperty, e.NewValue);
        }

        public static bool GetBooleanTrigger(DependencyObject obj)
        {
            return (bool)obj.GetValue(BooleanTriggerProperty);
        }

        public static void SetBooleanTrigger(DependencyObject obj, bool value)
        {
            obj.SetValue(BooleanTriggerProperty, value);
        }

        /// <summary>
        /// Unlike the focus properties, there is no type check, so this trigger may sit on any
        /// DependencyObject.
        /// </summary>
        public static void BooleanTriggerProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.SetValue(BooleanTriggerProperty, e.NewValue);
        }

        public static readonly DependencyProperty RightButtonClickDisabledProperty =
            DependencyProperty.RegisterAttached("RightButtonClickDisabled", typeof(bool), typeof(Attachable_Properties),
                new UIPropertyMetadata(false, RightButtonClickDisabled_Changed));

        public static bool GetRightButtonClickDisabled(DependencyObject dp)
        {
            return (bool)dp.GetValue(RightButtonClickDisabledProperty);
        }

        public static void SetRightButtonClickDisabled(DependencyObject dp, bool value)
        {
            dp.SetValue(RightButtonClickDisabledProperty, value);
        }

        private static void RightButtonClickDisabled_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TextBox;
            // True subscribes the handler and false removes it. Because the callback fires only on
            // a real change, setting true twice does not subscribe twice, and the default false
            // needs no removal.
            if ((bool)e.NewValue)
            {
                control.PreviewMouseRightButtonUp += Textbox_PreviewMouseRightButtonUp;
            }
            else
            {
                control.PreviewMouseRightButtonUp -= Textbox_PreviewMouseRightButtonUp;
            }
        }

        /// <summary>
        /// Marking the tunnelling PreviewMouseRightButtonUp as handled means the bubbling
        /// MouseRightButtonUp reaches only handlers registered to receive handled events.
        /// </summary>
        private static void Textbox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
