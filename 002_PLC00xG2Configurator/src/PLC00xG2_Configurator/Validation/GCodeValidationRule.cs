/*
 * Checks a block of device function text one single function at a time and returns a WPF
 * ValidationResult that describes the first problem found, or success. The constructor loads the
 * error message dictionary from the IoC container and the G-code number lists from
 * GCodeMetaDataSource. Validate splits the text, filters and normalises each piece, then branches
 * on its leading token: G, lbl, sub, a +/- sign, or O; anything else fails. Each branch splits the
 * rest on commas into a main value and optional parameters. Errors are wrapped so that they
 * display with a 1-based function number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows;
using PLC00xG2_Configurator.GCode;
using GalaSoft.MvvmLight.Ioc;
using ZennoRix.Devices;
using PLC00xG2_Configurator.Models;

namespace PLC00xG2_Configurator.Validation
{
    /// <summary>
    /// Validates raw text from a bound control, before conversion. DevTypeWrapper must be assigned
    /// before any G, lbl or sub function is validated, because those branches read its DevType
    /// without a null check.
    /// </summary>
    public class GCodeValidationRule : ValidationRule
    {
        /// <summary>
        /// Resource dictionary of localized messages, keyed by ids such as "common.unknownGCode".
        /// It is also handed to every error wrapper so that ToString can look up the surrounding
        /// format.
        /// </summary>
        private ResourceDictionary errorMessages;

        /// <summary>
        /// Allowed G numbers, followed by the subsets that may take an R flag, an L loop count or a
        /// P program parameter. They are loaded once per rule instance.
        /// </summary>
        private readonly List<Int32> knownGCodeNumbers;
        private readonly List<Int32> flagGCodeNumbers;
        private readonly List<Int32> loopGCodeNumbers;
        private readonly List<Int32> programGCodeNumbers;

        /// <summary>
        /// Supplies the selected device type; a PLC002 device restricts which functions are
        /// accepted.
        /// </summary>
        DevTypeBindableWrapper _DevTypeWrapper;
        public DevTypeBindableWrapper DevTypeWrapper
        {
            get => _DevTypeWrapper;
            set
            {
                _DevTypeWrapper = value;
            }
        }

        public GCodeValidationRule()
        {
            // Also runs validation when the target is refreshed from its source, not only when the
            // user edits the text.
            this.ValidatesOnTargetUpdated = true;
            // RawProposedValue makes value the unconverted control text, so Validate can treat it
            // as a string.
            this.ValidationStep = ValidationStep.RawProposedValue;

            // Resolves the shared message provider from SimpleIoc, which must be registered before
            // the rule is created.
            errorMessages = SimpleIoc.Default.GetInstance<ErrorMessages>().GetResourceDictionary();

            knownGCodeNumbers = GCodeMetaDataSource.GetKnownGCodeNumbers();
            flagGCodeNumbers = GCodeMetaDataSource.GetFlagGCodeNumbers();
            loopGCodeNumbers = GCodeMetaDataSource.GetLoopGCodeNumbers();
            programGCodeNumbers = GCodeMetaDataSource.GetProgramGCodeNumbers();
        }

        /// <summary>
        /// Stops at the first failing single function, so at most one error is reported. Example:
        /// "G47;G999" fails on index 1 only if 999 is not a known G number, and the message shows
        /// "2".
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo ci)
        {
            string programs = value as string;
            string[] singleFunctions;

            // A non-string or null value counts as valid, leaving it to other rules.
            if (programs == null)
                return new ValidationResult(true, null);

            // "\r\n" comes before "\n", so a Windows line break yields a single split. Empty
            // entries are kept, so "G47;" gives two pieces; the empty one is skipped later but
            // still counts toward the maximum.
            singleFunctions = programs.Split(new[] { ";", System.Environment.NewLine, "\n" }, StringSplitOptions.None);

            // The count check runs before any content check, so too many pieces fail even if every
            // piece is empty.
            if (singleFunctions.Count() > GCodeMetaDataSource.GetMaxSingleFunctionCount())
                return this.ErrorMessageIteration(GCodeMetaDataSource.GetMaxSingleFunctionCount(), errorMessages["common.tooManySingleFunctions"] as string);

            for (int i = 0; i < singleFunctions.Count(); i++)
            {
                string currentSingleFunction = singleFunctions[i];
                string mainFunction;
                string[] normalFunctionsAndSubprogramm;

                // Length and character checks run before Trim, so surrounding whitespace counts
                // toward the 32-character limit.
                if (currentSingleFunction.Length > 32)
                    return this.ErrorMessageIteration(i, errorMessages["common.singleFunctionTooLong"] as string);

                // Only letters, digits, comma, plus, minus and whitespace are allowed; any other
                // character rejects the function.
                if (new Regex("[^0-9A-Za-z,+\\-\\s]").Match(currentSingleFunction).Success)
                    return this.ErrorMessageIteration(i, errorMessages["common.invalidCharacters"] as string);

                // Runs of whitespace collapse to a single space, so later checks only ever see one
                // space between tokens.
                currentSingleFunction = currentSingleFunction.Trim();
                currentSingleFunction = new Regex("\\s+", RegexOptions.None).Replace(currentSingleFunction, " ");

                //exclude empty lines
                if (currentSingleFunction == string.Empty)
                    continue;

                // Tokens are matched case-sensitively and in this order: "g47" falls through to
                // the final error, and "G" is tested before the lbl and sub words.
                if (StartsWithToken(currentSingleFunction, "G", out mainFunction))
                {
                    // "G 47" is rejected here. The lbl, sub and O branches have no such check
                    // because their values are trimmed before parsing.
                    if (mainFunction.StartsWith(" "))
                        return this.ErrorMessageIteration(i, errorMessages["common.spaceAfterFunctionPrefix"] as string);

                    // Example: "G47,P12,L3" after the "G" is removed becomes ["47", "P12", "L3"];
                    // element 0 is the G number and the rest are parameters.
                    normalFunctionsAndSubprogramm = CutMainFunction(mainFunction);

                    int gCodeNumber;
                    if (!int.TryParse(normalFunctionsAndSubprogramm[0].Trim(), out gCodeNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                    // The number must parse before membership is tested, so "GX" reports a format
                    // error rather than an unknown code.
                    if (!knownGCodeNumbers.Contains(gCodeNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.unknownGCode"] as string);

                    // On a PLC002 device only G47 is accepted; any other known number fails here.
                    if (DevTypes.PLC002 == DevTypeWrapper.DevType && gCodeNumber != 47)
                        return this.ErrorMessageIteration(i, errorMessages["common.notSupportedByDevice"] as string);

                    // A bare G number with no comma has no parameters left to check.
                    if (normalFunctionsAndSubprogramm.Count() <= 1)
                        continue;

                    // The limit is three parts: the G number plus at most two parameters.
                    if (normalFunctionsAndSubprogramm.Count() > 3)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);

                    int programParameterCount = 0;
                    int flagCount = 0;
                    int loopParameterCount = 0;

                    // Each parameter kind is checked against its G number list before its value is
                    // parsed, so a P on a G number that takes no program reports an invalid token
                    // even if its value is malformed.
                    for (int funcsCounter = 1; funcsCounter < normalFunctionsAndSubprogramm.Count(); funcsCounter++)
                    {
                        string parameter = normalFunctionsAndSubprogramm[funcsCounter].Trim();
                        string parameterValue;
                        int parameterNumber;

                        // The flag must be exactly "R", with nothing after it.
                        if (parameter == "R")
                        {
                            if (!flagGCodeNumbers.Contains(gCodeNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);

                            flagCount++;
                        }
                        else if (StartsWithToken(parameter, "P", out parameterValue))
                        {
                            // P is allowed only when the G number is in the program list.
                            if (!programGCodeNumbers.Contains(gCodeNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);

                            if (!int.TryParse(parameterValue.Trim(), out parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                            // The range is checked before the digit count, so "P0012" passes (12,
                            // four characters) while "P00012" fails on length even though its
                            // value is 12.
                            if (!IsInRange1To9000(parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.valueOutOfRange9000"] as string);

                            // Length is measured on the trimmed text, so a leading sign or zeros
                            // count toward the four characters.
                            if (parameterValue.Trim().Length > 4)
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);

                            programParameterCount++;
                        }
                        else if (StartsWithToken(parameter, "L", out parameterValue))
                        {
                            if (!loopGCodeNumbers.Contains(gCodeNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);

                            if (!int.TryParse(parameterValue.Trim(), out parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                            if (!IsInRange1To50(parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.valueOutOfRange50"] as string);

                            if (parameterValue.Trim().Length > 2)
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);

                            loopParameterCount++;
                        }
                        else
                        {
                            return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);
                        }
                    }

                    // Each kind may appear only once, so "G47,L2,L3" fails here even though its
                    // part count is within the limit.
                    if (programParameterCount > 1 || loopParameterCount > 1 || flagCount > 1)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);
                }
                else if (StartsWithToken(currentSingleFunction, "lbl", out mainFunction))
                {
                    // Labels are not available on a PLC002 device.
                    if (DevTypes.PLC002 == DevTypeWrapper.DevType)
                        return this.ErrorMessageIteration(i, errorMessages["common.notSupportedByDevice"] as string);

                    normalFunctionsAndSubprogramm = CutMainFunction(mainFunction);

                    // A label takes no parameters. Example: "lbl5" yields ["5"], which parses to 5
                    // and is within 1–50.
                    if (normalFunctionsAndSubprogramm.Count() > 1)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);

                    int labelNumber;
                    if (!int.TryParse(normalFunctionsAndSubprogramm[0].Trim(), out labelNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                    if (!IsInRange1To50(labelNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.valueOutOfRange50"] as string);

                    // At most two characters, so "05" passes but "005" fails even though it parses
                    // to 5.
                    if (normalFunctionsAndSubprogramm[0].Trim().Length > 2)
                        return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);
                }
                else if (StartsWithToken(currentSingleFunction, "sub", out mainFunction))
                {
                    if (DevTypes.PLC002 == DevTypeWrapper.DevType)
                        return this.ErrorMessageIteration(i, errorMessages["common.notSupportedByDevice"] as string);

                    normalFunctionsAndSubprogramm = CutMainFunction(mainFunction);

                    if (normalFunctionsAndSubprogramm.Count() > 1)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);

                    int subprogramNumber;
                    if (!int.TryParse(normalFunctionsAndSubprogramm[0].Trim(), out subprogramNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                    if (!IsInRange1To65000(subprogramNumber))
                        return this.ErrorMessageIteration(i, errorMessages["common.valueOutOfRange65000"] as string);

                    // Up to five characters covers 65000; a zero-padded "000012" fails even though
                    // its value is in range.
                    if (normalFunctionsAndSubprogramm[0].Trim().Length > 5)
                        return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);
                }
                else if (StartsWithPrefixCharacter(currentSingleFunction, out mainFunction))
                {
                    // The sign has already been removed by StartsWithPrefixCharacter. Example:
                    // "-120,P3" gives ["120", "P3"], and the sign is not counted in the
                    // five-character limit.
                    normalFunctionsAndSubprogramm = CutMainFunction(mainFunction);

                    int mainValue;
                    if (!int.TryParse(normalFunctionsAndSubprogramm[0].Trim(), out mainValue))
                        return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                    // The check uses the absolute value, so 0 is the only integer inside the
                    // parsed range that this check rejects.
                    if (!IsAbsInRange1To65000(mainValue))
                        return this.ErrorMessageIteration(i, errorMessages["common.absValueOutOfRange65000"] as string);

                    if (normalFunctionsAndSubprogramm[0].Trim().Length > 5)
                        return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);

                    // A signed value alone, such as "+500", is complete.
                    if (normalFunctionsAndSubprogramm.Count() <= 1)
                        continue;

                    if (normalFunctionsAndSubprogramm.Count() > 3)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);

                    int programParameterCount = 0;
                    int subprogramTokenCount = 0;

                    for (int funcsCounter = 1; funcsCounter < normalFunctionsAndSubprogramm.Count(); funcsCounter++)
                    {
                        string parameter = normalFunctionsAndSubprogramm[funcsCounter].Trim();
                        string parameterValue;
                        int parameterNumber;

                        // Unlike the G branch, P is not tied to any G number list here; the only
                        // other accepted parameter is the literal "sub".
                        if (StartsWithToken(parameter, "P", out parameterValue))
                        {
                            if (!int.TryParse(parameterValue.Trim(), out parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                            if (!IsInRange1To9000(parameterNumber))
                                return this.ErrorMessageIteration(i, errorMessages["common.valueOutOfRange9000"] as string);

                            if (parameterValue.Trim().Length > 4)
                                return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);

                            programParameterCount++;
                        }
                        else if (parameter == "sub")
                        {
                            // "sub" counts as a parameter only when it stands alone after a comma;
                            // "sub5" reaches the invalid token error.
                            subprogramTokenCount++;
                        }
                        else
                        {
                            return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);
                        }
                    }

                    if (programParameterCount > 1 || subprogramTokenCount > 1)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);
                }
                else if (StartsWithToken(currentSingleFunction, "O", out mainFunction))
                {
                    // Reached only when none of the earlier tokens matched, so O numbers follow
                    // the same absolute 1–65000 and five-character rules as signed values.
                    normalFunctionsAndSubprogramm = CutMainFunction(mainFunction);

                    int mainValue;
                    if (!int.TryParse(normalFunctionsAndSubprogramm[0].Trim(), out mainValue))
                        return this.ErrorMessageIteration(i, errorMessages["common.nonValid_p_l_macroCounter"] as string);

                    if (!IsAbsInRange1To65000(mainValue))
                        return this.ErrorMessageIteration(i, errorMessages["common.absValueOutOfRange65000"] as string);

                    if (normalFunctionsAndSubprogramm[0].Trim().Length > 5)
                        return this.ErrorMessageIteration(i, errorMessages["common.invalidGCodesLength"] as string);

                    if (normalFunctionsAndSubprogramm.Count() <= 1)
                        continue;

                    // O accepts only one extra part, and it must be the exact word "sub", as in
                    // "O12,sub".
                    if (normalFunctionsAndSubprogramm.Count() > 2)
                        return this.ErrorMessageIteration(i, errorMessages["common.tooManyParameters"] as string);

                    if (normalFunctionsAndSubprogramm[1].Trim() != "sub")
                        return this.ErrorMessageIteration(i, errorMessages["common.invalidTokenMainFunctionSubprogram"] as string);
                }
                else
                {
                    // Any other leading text, including lowercase tokens, ends here.
                    return this.ErrorMessageIteration(i, errorMessages["common.singleFunctionNoFirstO"] as string);
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Wraps the 0-based index and the message text in an object that WPF will display through
        /// its ToString.
        /// </summary>
        private ValidationResult ErrorMessageIteration(int singleFunctionNumber, string message)
        {
            return new ValidationResult(false, new ErrorMessageBindableWrapper(singleFunctionNumber, message, this.errorMessages));
        }

        #region Helpers
        /// <summary>
        /// Case-sensitive prefix match that returns the text after the token, or "" when the text
        /// does not start with it. Example: ("lbl12", "lbl") gives "12".
        /// </summary>
        private bool StartsWithToken(string text, string token, out string rest)
        {
            if (text.StartsWith(token))
            {
                rest = text.Remove(0, token.Length);
                return true;
            }

            rest = "";
            return false;
        }

        /// <summary>
        /// Tries "+" and then "-", returning the text after the first sign that matches.
        /// </summary>
        private bool StartsWithPrefixCharacter(string text, out string rest)
        {
            string prefixCharacters = "+-";

            for (int index = 0; index < prefixCharacters.Length; index++)
            {
                char prefixCharacter = prefixCharacters[index];

                if (StartsWithToken(text, prefixCharacter.ToString(), out rest))
                    return true;
            }

            rest = "";
            return false;
        }

        /// <summary>
        /// Empty segments are kept, so "G47,,R" yields an empty parameter, which later fails as an
        /// invalid token.
        /// </summary>
        private string[] CutMainFunction(string gCode)
        {
            return gCode.Split(',');
        }

        private bool IsInRange1To50(int number)
        {
            return number >= 1 && number <= 50;
        }

        private bool IsInRange1To65000(int number)
        {
            return number >= 1 && number <= 65000;
        }

        /// <summary>
        /// Math.Abs(int.MinValue) throws an OverflowException, but TryParse of at most 32
        /// characters can produce it only from a ten-digit value.
        /// </summary>
        private bool IsAbsInRange1To65000(int number)
        {
            return Math.Abs(number) >= 1 && Math.Abs(number) <= 65000;
        }

        private bool IsInRange1To9000(int number)
        {
            return number >= 1 && number <= 9000;
        }
        #endregion

        /// <summary>
        /// Error content object whose ToString gives the text WPF shows for the error.
        /// </summary>
        private class ErrorMessageBindableWrapper
        {
            private ResourceDictionary errorMessages;
            public int SingleFunctionNumber;
            public object Message;

            public ErrorMessageBindableWrapper(int singleFunctionNumber, string message, ResourceDictionary errorMessages)
            {
                SingleFunctionNumber = singleFunctionNumber;
                Message = message;
                this.errorMessages = errorMessages;
            }

            /// <summary>
            /// Shows the function number 1-based; index 0 appears as 1. When the message key was
            /// missing, Message is null and an empty string is returned.
            /// </summary>
            public override string ToString()
            {
                if (Message == null)
                    return string.Empty;

                return string.Format(errorMessages["common.errorInSingleFunction"] as string, SingleFunctionNumber + 1, Message);
            }
        }
    }
}
