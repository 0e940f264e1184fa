/*
 * Walks a WPF element and its visual descendants depth-first, running each data-bound local
 * property's binding validation rules against the property's current value. Failing bindings are
 * marked invalid. It keeps going after a failure so that all failing fields in the subtree get
 * marked, and returns true only if no rule failed anywhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PLC00xG2_Configurator.Validation {
    public static class ManualValidator {
        public static bool IsValid(DependencyObject parent) {
            var isValid = true;

            var localValues = parent.GetLocalValueEnumerator();

            while (localValues.MoveNext()) {
                var prop = localValues.Current;

                if (BindingOperations.IsDataBound(parent, prop.Property)) {
                    var bindingExpression = BindingOperations.GetBindingExpression(parent, prop.Property);

                    foreach (ValidationRule rule in BindingOperations.GetBinding(parent, prop.Property).ValidationRules) {
                        // Rules receive the property's current value and a null culture, not the
                        // value at any particular binding step.
                        var ruleResult = rule.Validate(parent.GetValue(prop.Property), null);

                        if (!ruleResult.IsValid) {
                            // Attaching the error through the binding expression lets the control
                            // show its normal validation error display.
                            System.Windows.Controls.Validation.MarkInvalid(bindingExpression, new ValidationError(rule, bindingExpression, ruleResult.ErrorContent, null));
                            isValid = false;
                        }
                    }
                }
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
                if (!IsValid(VisualTreeHelper.GetChild(parent, i))) {
                    isValid = false;
                }
            }

            return isValid;
        }
    }
}
