/*
 * Checks that Program's start-up option readers set their static flags from rows of the options
 * table in a real database. Each test opens a database through TestDb, then writes, replaces or
 * removes option rows with SetOption and calls a reader after each change. The flags are static,
 * so the tests set them to a known value before a read.
 */
using System;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    /// <summary>The start-up option readers of Program, against a real database.</summary>
    public class ProgramOptionTests
    {
        static void SetOption(string name, string value)
        {
            // Deleting first keeps at most one row per name, so a second call replaces the value;
            // a null value leaves the option absent.
            TestDb.Exec("DELETE FROM options WHERE optname = '" + name + "'");
            if (value != null)
                TestDb.Exec("INSERT INTO options (optname, optvalue) VALUES ('" + name + "', '" + value + "')");
        }

        [Fact]
        public void CheckJego3Yn_ReadsTheManufacturingThenTheOverseasOption()
        {
            TestDb.Open(53, "opt", "opt_v3");

            // Both flags are set opposite to what the read should give, so the assertions show
            // that the call changed them.
            Program.G_JEGO3YN = false; Program.G_bCalcMake = true;
            Program.CheckJego3Yn();
            // With neither add-on row present, the flag stays false.
            Assert.False(Program.G_JEGO3YN);

            SetOption("addon_제조관리옵션", "200611");
            SetOption("제조원가재계산여부", "1");
            Program.CheckJego3Yn();
            Assert.True(Program.G_JEGO3YN);
            Assert.False(Program.G_bCalcMake);

            // the manufacturing row present with another value: the overseas row is not read
            SetOption("addon_제조관리옵션", "1");
            SetOption("addon_생산관리(대일CST)", "200622");
            Program.G_JEGO3YN = false; Program.G_bCalcMake = false;
            Program.CheckJego3Yn();
            Assert.False(Program.G_JEGO3YN);

            // With the manufacturing row removed, the overseas row with 200622 is read, and both
            // flags become true.
            SetOption("addon_제조관리옵션", null);
            Program.CheckJego3Yn();
            Assert.True(Program.G_JEGO3YN);
            Assert.True(Program.G_bCalcMake);
        }

        [Fact]
        public void CheckMoveAvg_CheckAddonWori_CheckCostBuypriceYn()
        {
            TestDb.Open(53, "opt", "opt_v3");

            Program.g_bNoMoveAvgYn = true;
            Program.CheckMoveAvg();
            Assert.True(Program.g_bNoMoveAvgYn);
            SetOption("자동원가계산_이동평균사용", "0");
            Program.CheckMoveAvg();
            Assert.False(Program.g_bNoMoveAvgYn);
            SetOption("자동원가계산_이동평균사용", "x");
            // A value that is not a number throws FormatException instead of leaving the flag as
            // it was.
            Assert.Throws<FormatException>(() => Program.CheckMoveAvg());

            Program.G_WORIYN = false;
            SetOption("addon_belrodor(주문개발)", "1");
            Program.CheckAddonWori();
            Assert.False(Program.G_WORIYN);
            // The value 1 leaves G_WORIYN false; only 223009 turns it on here.
            SetOption("addon_belrodor(주문개발)", "223009");
            Program.CheckAddonWori();
            Assert.True(Program.G_WORIYN);

            Program.g_bCostBuypriceYn = false;
            SetOption("입고단가0원기본매입가로선입선출계산", "True");
            Program.CheckCostBuypriceYn();
            Assert.True(Program.g_bCostBuypriceYn);
            SetOption("입고단가0원기본매입가로선입선출계산", "1");
            // The value is read as boolean text: True sets the flag, while 1 throws
            // FormatException.
            Assert.Throws<FormatException>(() => Program.CheckCostBuypriceYn());
        }
    }
}
