using System.Threading;

namespace CaldeRel
{
    /// <summary>
    /// The repair half of RepairAndProdCalc.ProdCalcStart, for MainFrom.start(); ProdCalc runs the
    /// cost half.
    /// </summary>
    internal class DataRepair : RepairAndProdCalc
    {
        public DataRepair(MainFrom MainForm) : base(MainForm)
        {
        }

        public void RepairMainStart()
        {
            while (true)
            {
                // 강제종료
                CompulsionClose();

                RepairStart();      // 데이터복구시작
                Thread.Sleep(1000);
                RepairEnd();        // 데이터복구끝
                Thread.Sleep(2000);
            }
        }
    }
}
