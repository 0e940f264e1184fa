/*
 * Defines two WPF validation rules for numeric text. The percent rule rejects empty text or text
 * that does not parse as an int. The range rule first applies that check, then enforces Min and
 * Max. Messages come from the Strings dictionary of the ConfigViewModel resolved from SimpleIoc,
 * so that view model must be registered before either rule is constructed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Ioc;
using PLC00xG2_Configurator.ViewModel;

namespace PLC00xG2_Configurator {
    class RangeValidationRule : PercentValidationRule {
        public int Min { get; set; }
        public int Max { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            int val;

            var baseResult = base.Validate(value, cultureInfo);

            if (!baseResult.IsValid) return baseResult;

            // The base check has already confirmed the text parses. For example, with Min=1 and
            // Max=10, "0" yields the ruleNumber message followed by " 1", and "11" yields the
            // ruleNumberOrEmpty message followed by " 10".
            val = ParseOrDefault((string)value, int.MinValue);

            if (val < Min) return new ValidationResult(false, (strings["ruleNumber"] as string) + " " + Min);
            if (val > Max) return new ValidationResult(false, (strings["ruleNumberOrEmpty"] as string) + " " + Max);

            return new ValidationResult(true, null);
        }
    }

    class PercentValidationRule : ValidationRule {
        protected ResourceDictionary strings;

        public PercentValidationRule() : base() {
            strings = (ResourceDictionary)SimpleIoc.Default.GetInstance<ConfigViewModel>().Strings;
            // The rule runs before conversion, so the value it receives is the raw string the user
            // typed.
            ValidationStep = ValidationStep.RawProposedValue;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var res = 0.0;
            var text = (string)value;

            if (text.Length <= 0) return new ValidationResult(false, strings["rule0-100"]);

            res = ParseOrDefault(text, int.MinValue);

            // int.MinValue is the value used for a failed parse, so text that parses to exactly
            // int.MinValue is also rejected.
            if (!res.Equals(int.MinValue)) return new ValidationResult(true, null);

            return new ValidationResult(false, strings["rule0-100"]);
        }

        protected static int ParseOrDefault(string text, int defaultValue) {
            int parsed;

            return int.TryParse(text, out parsed) ? parsed : defaultValue;
        }
    }
}
