/*
 * Checks how the symbol table turns names such as m.map1.fa[3][15] into positions. A scalar has
 * length 1 and no array sizes, an element's start is the array's start plus its row-major offset,
 * and bad names or indexes throw with the name in the message.
 */
using System;
using Xunit;

namespace TorvaRia.Tests
{
    public class SymbolTableTests : UserFolderTest
    {
        private readonly ASymbolTable fTable = new ADdb(null).SymbolTable;

        [Fact]
        public void ElementsLieAtTheirRowMajorOffsets()
        {
            AMapPosition scalar = fTable.GetMapPosById("p.afr_mode");
            Assert.Equal(1, scalar.Length);
            Assert.Empty(scalar.ArraySizes);

            AMapPosition fa = fTable.GetMapPosById("m.map1.fa");
            Assert.Equal(new[] { 37, 13 }, fa.ArraySizes);
            AMapPosition element = fTable.GetMapPosById("m.map1.fa[3][15]");
            Assert.Equal(fa.Start + 3 * 13 + 15, element.Start);
            Assert.Equal(1, element.Length);
            Assert.Equal(IoGroup.ParamAndMap, element.IoGroup);

            Assert.Equal(fTable.GetMapPosById("m.map2.shift_delay").Start + 5,
                fTable.GetMapPosById("m.map2.shift_delay[5]").Start);
        }

        [Fact]
        public void UnknownNamesAndElementsOutsideTheArrayThrowWithTheName()
        {
            // Each name fails in a different way: a first index equal to the size, an index past
            // shift_delay, an index on a scalar, an unknown map, and text after the brackets.
            foreach (string id in new[] { "m.map1.fa[37][0]", "m.map1.shift_delay[6]", "p.afr_mode[0]", "m.map3.fa", "m.map1.fa[1]x" })
            {
                Exception e = Assert.ThrowsAny<Exception>(() => fTable.GetMapPosById(id));
                Assert.Contains(id, e.Message);
            }
        }
    }
}
