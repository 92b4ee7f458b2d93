/*
 * Checks the text form of a table, how axes map values to indexes and labels, and how each
 * AIncModifier instance shows, parses and steps values, including its special text, empty text and
 * limits.
 */
using System;
using Xunit;

namespace TorvaRia.Tests
{
    public class TableAndModifierTests : UserFolderTest
    {
        [Fact]
        public void TablesPrintAndAxesResolve()
        {
            AMap map = new AMap(new ADdb(null));
            ATable gears = map.CreateGearTable();
            gears.SetCellByIndex(0, 1, 5);
            // ToString gives a tab-led header, then one row per gear from 1 to 6 with its value.
            // Rows are split by a newline, with none at the end.
            Assert.Equal("\t0\n1\t0\n2\t5\n3\t0\n4\t0\n5\t0\n6\t0", gears.ToString());

            ATable rpmTps = map.CreateRpmTpsTable();
            Assert.Equal(36, rpmTps.XAxis.GetSize());
            // 1000 rpm is index 1, and the last of the 36 labels is 18000. The TPS axis has 12
            // rows with 100 at index 11, and 15 is not on it, so it throws.
            Assert.Equal(1, rpmTps.XAxis.ResolveIndex(1000));
            Assert.Equal("18000", rpmTps.XAxis.GetLabelByIndex(35));
            Assert.Equal(12, rpmTps.YAxis.GetSize());
            Assert.Equal(11, rpmTps.YAxis.ResolveIndex(100));
            Assert.Equal("5%", rpmTps.YAxis.GetLabelByIndex(1));
            Assert.Throws<Exception>(() => rpmTps.YAxis.ResolveIndex(15));
        }

        [Fact]
        public void StepAxisWithMaxOffTheGridResolvesFromMin()
        {
            // Min 0, max 95 and step 10 give the 10 entries 0 to 90. Each of these throws: 95 is
            // past the last step, 35 falls between steps, and -10 is below the min.
            ATableAxis axis = new ATableAxisByStep("X", 0, 95, 10);
            Assert.Equal(10, axis.GetSize());
            Assert.Equal(9, axis.ResolveIndex(90));
            Assert.Equal("90", axis.GetLabelByIndex(9));
            Assert.Throws<Exception>(() => axis.ResolveIndex(95));
            Assert.Throws<Exception>(() => axis.ResolveIndex(35));
            Assert.Throws<Exception>(() => axis.ResolveIndex(-10));
        }

        [Fact]
        public void EachFormatShowsParsesAndSteps()
        {
            // AFR values are stored in tenths: 147 shows as 14.7, and one step is 0.1.
            Assert.Equal("14.7", AIncModifier.InstAfrInput.ToString(147));
            Assert.Equal(147, AIncModifier.InstAfrInput.ParseValue("14.7"));
            Assert.Equal("14.8", AIncModifier.InstAfrInput.Inc("14.7", true));

            Assert.Equal("25.0", AIncModifier.InstAfrOutput.ToString(250));
            // Text without a decimal point is whole units, so 12 parses as 120.
            Assert.Equal(120, AIncModifier.InstAfrOutput.ParseValue("12"));
            Assert.Equal("24.9", AIncModifier.InstAfrOutput.Inc("25.0", false));

            Assert.Equal("+5%", AIncModifier.InstFuelAdd.ToString(5));
            Assert.Equal(-5, AIncModifier.InstFuelAdd.ParseValue("-5%"));
            Assert.Equal("+4%", AIncModifier.InstFuelAdd.Inc("+5%", false));

            Assert.Equal("0", AIncModifier.InstFuelTrim.ToString(0));
            Assert.Equal(5, AIncModifier.InstFuelTrim.ParseValue("+5%"));
            // Fuel trim shows 0 as 0 and signs other values, while fuel add shows 0 as empty text.
            Assert.Equal("+1%", AIncModifier.InstFuelTrim.Inc("0", true));

            Assert.Equal("10", AIncModifier.InstTcAdjust.ToString(10));
            Assert.Equal(3, AIncModifier.InstTcAdjust.ParseValue("3"));
            Assert.Equal("4", AIncModifier.InstTcAdjust.Inc("3", true));

            Assert.Equal("-5", AIncModifier.InstTcTrim.ToString(-5));
            Assert.Equal(-9, AIncModifier.InstTcTrim.ParseIncValue("Off"));
            Assert.Equal("-4", AIncModifier.InstTcTrim.Inc("-5", true));

            Assert.Equal("7", AIncModifier.InstCutLevel.ToString(7));
            // Cut level parsing clamps to 10, and cut time steps by 5 ms.
            Assert.Equal(10, AIncModifier.InstCutLevel.ParseValue("12"));
            Assert.Equal("6", AIncModifier.InstCutLevel.Inc("7", false));

            Assert.Equal("20ms", AIncModifier.InstCutTime.ToString(20));
            Assert.Equal(20, AIncModifier.InstCutTime.ParseValue("20ms"));
            Assert.Equal("25ms", AIncModifier.InstCutTime.Inc("20ms", true));
        }

        [Fact]
        public void SpecialValueNullZeroAndClamping()
        {
            // TC trim -9 shows as Off. Stepping up from 5 gives Off, and from Off a step up gives
            // -5 and a step down gives 5, so Off sits between the two ends.
            Assert.Equal("Off", AIncModifier.InstTcTrim.ToString(-9));
            Assert.Equal("Off", AIncModifier.InstTcTrim.Inc("5", true));
            Assert.Equal("-5", AIncModifier.InstTcTrim.Inc("Off", true));
            Assert.Equal("5", AIncModifier.InstTcTrim.Inc("Off", false));
            // Empty AFR input steps to an end: up gives 11.0 and down gives 16.0. AFR output goes
            // below 11.0, to 10.9.
            Assert.Equal("11.0", AIncModifier.InstAfrInput.Inc("", true));
            Assert.Equal("16.0", AIncModifier.InstAfrInput.Inc("", false));
            Assert.Equal("10.9", AIncModifier.InstAfrOutput.Inc("11.0", false));

            Assert.Equal("", AIncModifier.InstFuelAdd.ToString(0));
            Assert.Equal(0, AIncModifier.InstFuelAdd.ParseValue(""));
            // AFR input values below 11.0, such as 109, show as empty text.
            Assert.Equal("", AIncModifier.InstAfrInput.ToString(109));

            // Fuel trim is clamped to 63 in either direction, and cut time does not step past 125
            // ms.
            Assert.Equal("-63%", AIncModifier.InstFuelTrim.ToString(-70));
            Assert.Equal(63, AIncModifier.InstFuelTrim.ParseValue("70%"));
            Assert.Equal("125ms", AIncModifier.InstCutTime.Inc("125ms", true));
            Assert.Equal("0.5", AIncModifier.InstAfrOutput.ToString(5));
        }

        [Fact]
        public void StepsStartFromTheGrid()
        {
            // 22 ms steps from the grid point 20 below it, so up gives 25 and down gives 15.
            Assert.Equal("25ms", AIncModifier.InstCutTime.Inc("22ms", true));
            Assert.Equal("15ms", AIncModifier.InstCutTime.Inc("22ms", false));
        }
    }
}
