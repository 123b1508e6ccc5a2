using System;
using System.IO;
using CaldeRel;
using Xunit;

namespace CaldeRel.Tests
{
    public class CalcTests
    {
        [Fact]
        public void Scratch()
        {
            string[] a = File.ReadAllText("/tmp/calcw/args").Trim().Split(' ');
            TestDb.Open(int.Parse(a[0]), "calc", a[1]);
            foreach (string s in File.ReadAllText(a[2]).Split(new[] { ";\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (s.Trim() == "") continue;
                if (s.Trim() == "CHECKMOVEAVG") { Program.CheckMoveAvg(); continue; }
                if (s.Trim() == "CALC") { TestDb.Call(new RepairAndProdCalc(TestDb.Form()), "CalcStart"); continue; }
                TestDb.Exec(s);
            }
        }
    }
}
