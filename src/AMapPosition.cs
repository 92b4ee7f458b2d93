/*
 * Holds where one program item lives in the device's flat integer storage: a start index, a length
 * in integers, the IoGroup it belongs to and the array sizes describing its shape. All fields are
 * set at construction and only read afterwards.
 */
namespace TorvaRia
{
    public class AMapPosition
    {
        private int fStart;
        private int fLength;
        private IoGroup fIoGroup;
        private int[] fArraySizes;

        /// <summary>
        /// Construct an address location on the PrileVan for a specific unit of program.
        /// </summary>
        /// <param name="start">Starting integer index to the 1-dimensional storage
        /// array on the PrileVan</param>
        /// <param name="length">Number of integer units that the starting index is 
        /// composed of.</param>
        public AMapPosition(int start, int length, IoGroup ioGroup, int[] arraySizes)
        {
            fStart = start;
            fLength = length;
            fIoGroup = ioGroup;
            // The array is kept as passed, not copied; only the ArraySizes getter hands out a
            // copy.
            fArraySizes = arraySizes;
        }

        /// <summary>
        /// Retrieve length of units encapsulated by object.
        /// </summary>
        public int Length
        {
            get { return fLength; }
        }

        /// <summary>
        /// Retrieve start position of this object.
        /// </summary>
        public int Start
        {
            get { return fStart; }
        }

        /// <summary>
        /// Retrieve Io Group that this object represents.
        /// </summary>
        public IoGroup IoGroup
        {
            get { return fIoGroup; }
        }

        /// <summary>
        /// Retrieve copy of array sizes that refer to this position.
        /// </summary>
        public int[] ArraySizes
        {
            // Returning a clone stops callers from altering the stored sizes; if a null array was
            // passed to the constructor, this getter throws.
            get { return (int[])fArraySizes.Clone(); }
        }
    }
}
