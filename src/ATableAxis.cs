/*
 * Axes turn a stored axis value into an index into a flat integer array, and turn an index back
 * into a label. ATableAxisByStep derives both from min, max and step, while ATableAxisByExplicit
 * looks them up in a fixed list. Both throw on a value that is not on the axis, and both append
 * DisplaySuffix to every label.
 */
using System;

namespace TorvaRia
{
    public abstract class ATableAxis
    {
        private string fDisplaySuffix;
        private string fName;

        /// <summary>
        /// Retrieve PrileVan program index associated with a displayed integer value.
        /// </summary>
        /// <param name="value">Value that the prilevan memory contains to represent
        /// the value specified in the parameter</param>
        /// <returns>Index to use when interpreting a flat array of integers.</returns>
        public abstract int ResolveIndex(int value);
        public abstract int GetSize();
        public abstract string GetLabelByIndex(int index);

        protected ATableAxis(string name)
        {
            fName = name;
            // The suffix starts empty, so labels are bare numbers until one is set.
            fDisplaySuffix = "";
        }

        public string Name
        {
            get { return fName; }
        }

        public string DisplaySuffix
        {
            get { return fDisplaySuffix; }
            set { fDisplaySuffix = value; }
        }
    }

    /// <summary>
    /// Table axis whose values run from a minimum to a maximum in fixed steps.
    /// </summary>
    public class ATableAxisByStep : ATableAxis
    {
        private int fMin;
        private int fMax;
        private int fStep;

        /// <summary>
        /// Store internal fields
        /// </summary>
        /// <param name="name">Axis name may be used for exceptions.</param>
        /// <param name="min">Miniumum value of the range</param>
        /// <param name="max">Maximum value of the range</param>
        /// <param name="step">Step size between values in the range</param>
        public ATableAxisByStep(string name, int min, int max, int step)
            : base(name)
        {
            fMin = min;
            fMax = max;
            fStep = step;
        }

        public override int ResolveIndex(int value)
        {
            // The value must lie within min..max and be a whole number of steps away from fMin.
            // Example: min 0, max 100, step 10 gives index 3 for 30, while 35 or 110 throw. A zero
            // step makes the modulo throw DivideByZeroException.
            if ((fMin > value) || (fMax < value) || (0 != (((value - fMin) % fStep))))
            {
                throw new Exception(String.Format("Illegal value on {0} axis: \"{1}\".", Name, value));
            }
            return (value - fMin) / fStep;
        }

        public override int GetSize()
        {
            // The count includes both end points: min 0, max 100, step 10 gives 11 entries.
            return (fMax - fMin) / fStep + 1;
        }

        public override string GetLabelByIndex(int index)
        {
            // On that axis, index 3 gives "30" plus the suffix; the index is not range-checked.
            return (fMin + fStep * index).ToString() + DisplaySuffix;
        }

        public int Min
        {
            get { return fMin; }
        }

        public int Max
        {
            get { return fMax; }
        }

        public int Step
        {
            get { return fStep; }
        }
    }

    public class ATableAxisByExplicit : ATableAxis
    {
        private int[] fAxisValues;

        public ATableAxisByExplicit(string name, int[] axisValues)
            : base(name)
        {
            // The array is copied so that later changes to the caller's array cannot shift this
            // axis.
            fAxisValues = (int[])axisValues.Clone();
        }

        public override int ResolveIndex(int value)
        {
            // If values repeat, the first position wins.
            int index = Array.IndexOf(fAxisValues, value);
            if (-1 == index)
            {
                throw new Exception(String.Format("Illegal value on {0} axis: \"{1}\".", Name, value));
            }
            return index;
        }

        public override int GetSize()
        {
            return fAxisValues.Length;
        }

        public override string GetLabelByIndex(int index)
        {
            // An index outside the array throws IndexOutOfRangeException.
            return fAxisValues[index].ToString() + DisplaySuffix;
        }

        public static ATableAxisByExplicit CreateOneDimensional()
        {
            // A nameless axis with the single value 0, so it has size 1 and resolves only 0, to
            // index 0.
            return new ATableAxisByExplicit("", new int[] { 0 });
        }
    }
}
