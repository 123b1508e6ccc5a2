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
                RepairCycle();
            }
        }
    }
}
