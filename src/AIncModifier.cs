/*
 * Defines eight fixed numeric formats, each with a step, a range, a decimal shift, signs, a suffix
 * and an optional special value. ToString turns a raw integer into display text, and ParseIncValue
 * and ParseValue turn display text back into a raw integer. Inc chains them: it parses the current
 * text, steps it by one increment, keeps it in range or switches to the special value, and formats
 * the result. Instances can only be created inside this class, so callers pick one of the static
 * properties; ASpinButton does so by its group.
 */
using System;
using System.Windows.Forms;

namespace TorvaRia
{
    /// <summary>
    /// Increment modifier to support incrementing/decrementing values with additional
    /// behaviour per type.
    /// </summary>
    /// <remarks>
    /// Because there are various use cases for incrementing/decrementing, this class
    /// facilitates those use cases.
    /// </remarks>
    public class AIncModifier
    {
        public static AIncModifier InstAfrInput
        {
            get { return sInstAfrInput; }
        }

        public static AIncModifier InstAfrOutput
        {
            get { return sInstAfrOutput; }
        }

        public static AIncModifier InstFuelAdd
        {
            get { return sInstFuelAdd; }
        }

        public static AIncModifier InstFuelTrim
        {
            get { return sInstFuelTrim; }
        }

        public static AIncModifier InstTcAdjust
        {
            get { return sInstTcAdjust; }
        }

        public static AIncModifier InstTcTrim
        {
            get { return sInstTcTrim; }
        }

        public static AIncModifier InstCutLevel
        {
            get { return sInstCutLevel; }
        }

        public static AIncModifier InstCutTime
        {
            get { return sInstCutTime; }
        }

        /// <summary>
        /// Method to convert an assumed non-scaled integer value to console display
        /// value with a possible null representation if indicated in definition of this instance.
        /// </summary>
        /// <param name="value">[in] Value to convert to string, must be non-scaled</param>
        /// <returns>Console display string to represents format/limitations of instance.</returns>
        public string ToString(int value)
        {
            // The special value is checked before clamping, so it shows even when it lies outside
            // min..max; TcTrim shows -9 as "Off".
            if ((null != fSpecialValueStr) && (fSpecialValueInt == value))
            {
                return fSpecialValueStr;
            }

            // Zero is never clamped, so a range that excludes zero can still display it, and with
            // nullZero set it shows as a blank field.
            if (0 != value)
            {
                value = Math.Min(fMax, Math.Max(fMin, value));
            }

            if (fNullZero && value == 0)
            {
                return "";
            }

            String valueString = value.ToString();
            if (0 != value)
            {
                // Suffix and separator are added only for non-zero values, and a negative value
                // keeps the minus sign from int.ToString. Example for FuelTrim: 5 becomes "5%"
                // here and "+5%" below, while -70 is clamped to -63 and shown as "-63%".
                valueString += fSuffixNonZero;
                if (0 < fDecimals)
                {
                    // The separator goes fDecimals characters from the end. Example with one
                    // decimal: 147 gives "14.7", and 5 gives ".5", which the next step turns into
                    // "0.5".
                    valueString = valueString.Insert(valueString.Length - fDecimals, AAppInfo.DecimalSep);
                    if (valueString.StartsWith(AAppInfo.DecimalSep))
                    {
                        valueString = "0" + valueString;
                    }
                }
            }

            if (0 < value)
            {
                // fPrefixPlus applies only to values that are positive after clamping.
                valueString = fPrefixPlus + valueString;
            }

            return valueString;
        }

        /// <summary>
        /// Method to convert a displayed conversion integer value
        /// </summary>
        /// <param name="value">[in] Value to parse where the format is in the conversion form
        /// for example if in this instances' decimal shift is two, 2300 should be passed
        /// as 23</param>
        /// <returns>Non-scaled integer value, this is a raw value as it was received</returns>
        public int ParseIncValue(String value)
        {
            // With nullZero set, a bare "0", a null or a blank string means raw 0, before any
            // other parsing.
            if (fNullZero)
            {
                if ("0" == value || "" == value || null == value)
                {
                    return 0;
                }
            }

            // The special text maps straight back to its integer, e.g. "Off" to -9 for TcTrim.
            if ((null != fSpecialValueStr) && (fSpecialValueStr == value))
            {
                return fSpecialValueInt;
            }

            if (0 < fDecimals)
            {
                // This shifts the text back to the raw scale: with one decimal, "14.7" becomes
                // "147" and "15" becomes "150".
                if (-1 < value.IndexOf(AAppInfo.DecimalSep))
                {
                    value = value.Replace(AAppInfo.DecimalSep, "");
                }
                else
                {
                    value += new String('0', fDecimals);
                }
            }

            if (value.EndsWith(fSuffixNonZero))
            {
                // Removes the suffix, so "+5%" becomes "+5", which the parse below reads as 5.
                value = value.Substring(0, value.Length - fSuffixNonZero.Length);
            }

            int tempValue;

            double buffer;
            // Text that cannot be parsed falls back to the larger of fMin and 0 instead of
            // throwing; a parsed fraction is rounded to the nearest integer.
            if (!double.TryParse(value, out buffer))
            {
                tempValue = Math.Max(0, fMin);
            }
            else
            {
                tempValue = (int)Math.Round(buffer);
            }

            return tempValue;
        }

        /// <summary>
        /// Method to resolve a bounded value from the conversion provided in 
        /// parameter from the methods point of few where the value is not yet
        /// transformed by byte offset, decimal shift, or other type of conversion
        /// yet.
        /// </summary>
        /// <param name="value">[in] Value to parse where the format is in the conversion form
        /// for example if in this instances' decimal shift is two, 2300 should be passed
        /// as 23</param>
        /// <returns>An integer value that fits within the range specified in the field
        /// values of this instance. If the parameter is resolved outside of the value range
        /// the return value will be the closed value contained by value range. If the econverted
        /// integer is within the value range, it will return the latter value.</returns>
        public int ParseValue(String value)
        {
            // Clamps the raw value into min..max, so "70%" for FuelTrim parses to 63.
            return Math.Min(fMax, Math.Max(fMin, ParseIncValue(value)));
        }

        public String Inc(Object oldValueObj, bool positiveDirection)
        {
            // A null input is treated as blank text, then parsed and clamped like any other value.
            String oldValue = (null == oldValueObj) ? "" : oldValueObj.ToString();

            bool hasSpecialValue = (null != fSpecialValueStr);
            int oldValueInt = ParseValue(oldValue);

            // Resolve values out of alignment first
            if (0 != (oldValueInt - fMin) % fStep)
            {
                int mod = (oldValueInt - fMin) % fStep;
                oldValueInt -= mod;
                oldValueInt = Math.Max(oldValueInt, fMin);
            }

            int newValueInt;

            // Stepping from the special value or its text enters the range at an end: up gives
            // fMin, down gives fMax, so a blank AfrInput steps to "11.0" or "16.0".
            if (hasSpecialValue &&
                ((fSpecialValueInt == ParseIncValue(oldValue)) || (fSpecialValueStr == oldValue)))
            {
                newValueInt = positiveDirection ? fMin : fMax;
            }
            else
            {
                // Example for CutTime: "20ms" stepped up gives 25, returned as "25ms".
                newValueInt = oldValueInt + (positiveDirection ? fStep : -fStep);

                // Leaving the range switches to the special value when one is defined, so TcTrim 5
                // stepped up becomes "Off"; otherwise the old value is kept, so CutTime "125ms"
                // stepped up stays "125ms".
                if ((fMin > newValueInt) || (fMax < newValueInt))
                {
                    if (hasSpecialValue)
                    {
                        newValueInt = fSpecialValueInt;
                    }
                    else
                    {
                        newValueInt = Math.Min(fMax,
                            Math.Max(fMin, oldValueInt));
                    }
                }
            }

            return ToString(newValueInt);
        }

        /// <summary>
        /// Step and bounds are shared by ToString, ParseValue and Inc; ToString clamps only
        /// non-zero values, while ParseValue clamps every value.
        /// </summary>
        private int fStep;
        private int fMin;
        private int fMax;

        /// <summary>
        /// Indicate precision of real number value (or the number of decimal shift).
        /// </summary>
        /// <remarks>
        /// Indicate the number of digits the value is to be decimal shifted. For example
        /// if the user needs to see x.y of a value, this would be 1. If this value is 0
        /// there will be no decimal point shift.
        /// </remarks>
        private int fDecimals;

        /// <summary>
        /// Indicate value should be null if the represented value is zero
        /// </summary>
        /// <remarks>
        /// In some cases it is more appropiate to not render a zero value rather
        /// a blank value indicating the value is not valid.
        /// </remarks>
        private bool fNullZero;

        /// <summary>
        /// Special prefix if the value is greater than zero.
        /// </summary>
        private String fPrefixPlus;

        /// <summary>
        /// Special prefix if the value is less than zero.
        /// </summary>
        private String fPrefixMinus;

        /// <summary>
        /// Suffix is value is greater than zero or less than zero
        /// </summary>
        private String fSuffixNonZero;

        /// <summary>
        /// Value to display for special zero behaviour
        /// </summary>
        private String fSpecialValueStr;

        /// <summary>
        /// Value to contain special integer value associated with fSpecialValueStr
        /// </summary>
        private int fSpecialValueInt;

        /// <summary>
        /// Construct instance of this object
        /// </summary>
        /// <param name="step">Min/max boundary integer step</param>
        /// <param name="min">Min value</param>
        /// <param name="max">Max value</param>
        /// <param name="decimals">Number of decimal shift for each value</param>
        /// <param name="nullZero">Flag to have a null value if the value is zero</param>
        /// <param name="prefixPlus">Prefix if the value is greater than zero</param>
        /// <param name="prefixMinus">Prefix if the value is less than zero</param>
        /// <param name="suffixNonZero">Suffix if the value is less than or greater than zero</param>
        /// <param name="specialValueStr">Special value to apply to zero value</param>
        /// <param name="specialValueInt">Integer value to associated with string spec value</param>
        private AIncModifier(int step, int min, int max, int decimals, bool nullZero,
            String prefixPlus, String prefixMinus, String suffixNonZero,
            String specialValueStr, int specialValueInt)
        {
            fStep = step;

            fMin = min;
            fMax = max;

            fDecimals = decimals;
            fNullZero = nullZero;

            fPrefixPlus = prefixPlus;
            fPrefixMinus = prefixMinus;

            fSuffixNonZero = suffixNonZero;

            fSpecialValueStr = specialValueStr;
            fSpecialValueInt = specialValueInt;
        }

        /// <summary>
        /// These static initialisers run once before first use, and each instance is shared by
        /// every caller of its property.
        /// </summary>
        private static AIncModifier sInstAfrInput = new AIncModifier(1, 110, 160, 1, true,
            "", "", "", "", 109);

        private static AIncModifier sInstAfrOutput = new AIncModifier(1, 0, 250, 1, true,
            "", "", "", null, 0);

        private static AIncModifier sInstFuelAdd = new AIncModifier(1, -63, 63, 0, true,
            "+", "-", "%", null, 0);

        /// <summary>
        /// Same as FuelAdd except that nullZero is off, so zero shows as "0" instead of a blank
        /// field.
        /// </summary>
        private static AIncModifier sInstFuelTrim = new AIncModifier(1, -63, 63, 0, false,
            "+", "-", "%", null, 0);

        private static AIncModifier sInstTcAdjust = new AIncModifier(1, 0, 10, 0, true,
            "", "ERR:-", "", null, 0);

        private static AIncModifier sInstTcTrim = new AIncModifier(1, -5, 5, 0, false,
            "", "-", "", "Off", (int)TcTrimByGear.Off);

        private static AIncModifier sInstCutLevel = new AIncModifier(1, 0, 10, 0, true,
            "", "", "", null, 0);

        /// <summary>
        /// The only format that steps by more than 1: it moves 5 at a time from 0 to 125 and is
        /// shown with an "ms" suffix.
        /// </summary>
        private static AIncModifier sInstCutTime = new AIncModifier(5, 0, 125, 0, false,
            "", "", "ms", null, 0);
    }
}
