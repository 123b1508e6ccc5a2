/*
 * Builds and runs one UNION ALL query that gathers every stock inflow row needed for a
 * first-in-first-out cost pass. These are opening balances, purchases (including set components),
 * stock moves, stock edits, optional production rows and sales returns. Each branch produces the
 * same nine columns, and a numeric part code (0 to 5) marks its source. The outer select fills in
 * zero prices from the product's buy price and sorts the rows per product and scode in date order.
 * Branches use MySQL syntax or the IIF/FORMAT/#date# dialect, depending on Program.G_DBKIND.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows.Forms;



namespace CaldeRel
{
    partial class ProdCalc
    {
        /// <summary>
        /// 선입선출 기간내 수불 자료
        /// </summary>
        private DataTable GetInDataTable_Ver3_Between(string _sDataFrom, string _sDataTo, string _sLastMon,
                                              int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set,
                                              int _iBmanage, int _iCalcType, string _sWHERE_Prod2)
        {
            // Stays null if the query throws, so callers get null rather than an empty table on
            // failure.
            DataTable dt_Temp = null;
            string tmpSTR = string.Empty;
            string sSubSTR = string.Empty;


            tmpSTR = "";
            // The outer select reads from the derived table m built below, so every branch must
            // yield pcode, scode, qty, price, price_novat, dealdate, midx and seq in this order.
            tmpSTR = " select m.part, m.pcode, m.scode, m.qty, ";

            // When G_StockMoveIntactly is 0, a zero price is replaced by pd.buyprice from the
            // product_d row joined at the end.
            if (Program.G_StockMoveIntactly == 0)
            {
                if (Program.G_DBKIND == "MYSQL")
                {
                    // With calc type 0 and the buy-price flag set, every zero price is replaced;
                    // otherwise purchase rows (part 1) keep a zero price and only other sources
                    // fall back.
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn == true)
                    {
                        tmpSTR += " if(m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    else
                    {
                        tmpSTR += " if(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    
                }
                else
                {
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn == true)
                    {
                        tmpSTR += " IIF(m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    else
                    {
                        tmpSTR += " IIF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price, ";
                    }
                    
                        
                }

                // Same fallback rule as above, applied to the VAT-exclusive price column.
                if (Program.G_DBKIND == "MYSQL")
                {
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn == true)
                    {
                        tmpSTR += " if(m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }
                    else
                    {
                        tmpSTR += " if(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }
                    
                }
                else
                {
                    if (_iCalcType == 0 && Program.g_bCostBuypriceYn == true)
                    {
                        tmpSTR += " IIF(m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }
                    else
                    {
                        tmpSTR += " IIF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat, ";
                    }

                }
            }
            else
            {
                // Any other G_StockMoveIntactly value passes prices through unchanged, zeros
                // included.
                tmpSTR += " m.price AS price, ";
                tmpSTR += " m.price_novat AS price_novat, ";
            }

            tmpSTR += " m.dealdate, m.midx, m.seq ";
            tmpSTR += " from ";
            // Part 0 is the opening balance; stock_begin has one price, which is reused as
            // price_novat.
            tmpSTR += " (select ";
            tmpSTR += " 0 as part, s.pcode, s.scode, s.qty, ";
            tmpSTR += " s.price , ";
            tmpSTR += " s.price AS price_novat, ";


            // A fixed very early date puts opening rows ahead of every dated movement in the final
            // sort; both calc types emit the same literal.
            if (_iCalcType == 0)
            {
                if (Program.G_DBKIND == "MYSQL")
                {
                    tmpSTR += " date_format('1000-01-01','%Y-%m-%d') as dealdate,";
                }
                else
                {
                    tmpSTR += " FORMAT('1000-01-01', 'yyyy-mm-dd') as dealdate,";
                }
            }
            else
            {
                if (Program.G_DBKIND == "MYSQL")
                {
                    tmpSTR += " date_format('1000-01-01','%Y-%m-%d') as dealdate,";
                }
                else
                {
                    tmpSTR += " FORMAT('1000-01-01', 'yyyy-mm-dd') as dealdate,";
                }

            }
            tmpSTR += " s.nidx as midx, 0 as seq";
            tmpSTR += " from stock_begin as s";

            tmpSTR += " inner join product_m as p on (s.pcode = p.code and p.set_yn = 0) ";
            tmpSTR += " where";
            // _sLastMon is concatenated without quotes, so it must already be a bare numeric month
            // value.
            tmpSTR += " s.yyyymm = " + _sLastMon + "";

            // The filter fragments are written against d.pcode; here they are rewritten to s.pcode
            // because stock_begin is aliased s. _iBmanage 2 picks the set filter instead of the
            // product filter.
            if (_iBmanage == 2)
            {
                sSubSTR = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }
            else
            {
                sSubSTR = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }

            sSubSTR = _sWHERE.Replace("d.pcode", "s.pcode");
            tmpSTR += sSubSTR;
            // Negative opening balances are left out.
            tmpSTR += " and s.qty >= 0";
            tmpSTR += " UNION ALL ";
            tmpSTR += " select ";
            // Part 1 holds purchases of ordinary products (set_yn 0). For example, tot_amt 11000,
            // vat 1000 and qty 10 give a price of 1100 and a price_novat of 1000.
            tmpSTR += " 1 as part, d.pcode, d.scode, d.qty ";
            tmpSTR += " ,(d.tot_amt/d.qty) as price ";
            tmpSTR += " ,((d.tot_amt - d.vat)/d.qty) as price_novat ";
            tmpSTR += " ,s.dealdate, s.midx as midx, d.seq as seq";
            // Each join is wrapped in its own parentheses; a new join must follow the same nesting
            // or the grouping breaks.
            tmpSTR += " from (((buy_m as s";
            tmpSTR += " inner join buy_d as d on s.midx = d.midx)";
            tmpSTR += " inner join product_m AS m ON (d.pcode = m.code AND m.set_yn = 0)) ";
            tmpSTR = tmpSTR + " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            tmpSTR += " where";

            // MySQL takes the date as a quoted string, while the other dialect needs #...#
            // delimiters; this same switch repeats in every branch.
            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " s.dealdate  >= #" + _sDataFrom + "#";
            }


            // Fragments are appended after a condition, so each must start with its own connective
            // such as " and". No alias rewrite is needed because buy_d is already aliased d.
            tmpSTR += _sWHERE;
            if (_iBmanage == 2)
            {
                tmpSTR += _sWHERE_Set;
            }
            else
            {
                tmpSTR += _sWHERE_Prod;
            }
            // Only positive purchase lines are kept, which also keeps qty out of the divisor when
            // it is zero.
            tmpSTR += " and d.qty > 0";


            tmpSTR += " UNION ALL ";
            tmpSTR += " select ";
            // Set purchases (set_yn 2) are split into components from buy_d_set, matched on midx
            // and seq. Each component divides the whole parent line amount by its own qty, so a
            // 6000 parent line and a component qty of 3 give a price of 2000.
            tmpSTR += " 1 as part, t.pcode, d.scode, t.qty ";
            tmpSTR += " ,(d.tot_amt/t.qty) as price ";
            tmpSTR += " ,((d.tot_amt - d.vat)/t.qty) as price_novat ";
            tmpSTR += " ,s.dealdate, s.midx as midx, t.seq as seq";
            tmpSTR += " from ((((buy_m as s";
            tmpSTR += " inner join buy_d as d on s.midx = d.midx)";
            tmpSTR += " INNER JOIN buy_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            tmpSTR += " inner join product_m AS m ON (d.pcode = m.code AND m.set_yn = 2)) ";
            tmpSTR = tmpSTR + " inner join product_d as p on (m.code = p.pcode and p.ocode = " + _iOcode.ToString() + "))";
            tmpSTR += " where";

            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " s.dealdate  >= #" + _sDataFrom + "#";
            }

            tmpSTR += _sWHERE;
            // This branch always uses the product filter, whatever _iBmanage is.
            tmpSTR += _sWHERE_Prod;
            tmpSTR += " and t.qty > 0";

            tmpSTR += " UNION ALL ";
            // Part 2 holds stock moves, with scode taken from scode_i. Calc type 0 reads the
            // price_backf columns, and any other calc type reads price_backa.
            tmpSTR += " SELECT 2 AS part, s.pcode, s.scode_i AS scode, s.qty AS qty";
            if (_iCalcType == 0)
            {
                tmpSTR += " , s.price_backf as price";
                tmpSTR += " , s.price_backf_novat as price_novat";
            }
            else
            {
                tmpSTR += " , s.price_backa as price";
                tmpSTR += " , s.price_backa_novat as price_novat";
            }
            tmpSTR += " , s.dealdate, s.nidx as midx, 0 as seq";
            tmpSTR += " FROM stock_move AS s";

            tmpSTR += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0) ";

            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }

            // Both positive and negative move quantities are kept.
            tmpSTR += " AND s.qty <> 0 ";


            // The office filter is redirected to ocode_i, and the product column to s.pcode.
            sSubSTR = _sWHERE.Replace("s.ocode", "s.ocode_i");
            sSubSTR = sSubSTR.Replace("d.pcode", "s.pcode");
            tmpSTR += sSubSTR;


            if (_iBmanage == 2)
            {
                sSubSTR = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }
            else
            {
                sSubSTR = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }

            tmpSTR = tmpSTR + " UNION ALL ";
            // Part 3 holds positive stock edits, with one price used for both price columns.
            tmpSTR = tmpSTR + " SELECT 3 AS part, s.pcode, s.scode AS scode, s.qty AS qty, s.price as price, s.price as price_novat, s.dealdate, s.nidx as midx, 0 as seq";
            tmpSTR = tmpSTR + " FROM stock_edit AS s";
            tmpSTR += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.set_yn = 0) ";

            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR = tmpSTR + " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR = tmpSTR + " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }
            tmpSTR = tmpSTR + " AND s.qty > 0 ";
            
            sSubSTR = _sWHERE.Replace("d.pcode", "s.pcode");
            tmpSTR += sSubSTR;


            if (_iBmanage == 2)
            {
                sSubSTR = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }
            else
            {
                sSubSTR = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }

            // Production rows (part 4) join the query only when both G_JEGO3YN and G_bCalcMake are
            // true.
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {

            #region 만드는 수불의 경우
            tmpSTR = tmpSTR + " UNION ALL";
                // This part 4 branch takes detail lines of makemode 1 documents, with prices from
                // the header's back-price columns. Unlike the other branches, it applies no set_yn
                // filter.
                tmpSTR += " SELECT 4 AS part, d.pcode as pcode, d.scode as scode, d.qty as qty";
                if (_iCalcType == 0)
                {
                    tmpSTR += " , s.price_backf as price";
                    tmpSTR += " , s.price_backf_novat as price_novat";
                }
                else
                {
                    tmpSTR += " , s.price_backa as price";
                    tmpSTR += " , s.price_backa_novat as price_novat";
                }
                tmpSTR += " , s.dealdate, s.midx as midx, d.seq as seq";
                tmpSTR += " FROM ((makelist_m AS s";
                tmpSTR += " INNER JOIN makelist_d AS d ON (s.midx = d.midx))";
                tmpSTR += " INNER JOIN product_m AS p ON (d.pcode = p.code))";

                if (Program.G_DBKIND == "MYSQL")
                {
                    tmpSTR += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
                }
                else
                {
                    tmpSTR += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
                }

                tmpSTR += " AND d.qty > 0 ";

                // The office filter is redirected to the detail line's d.ocode.
                sSubSTR = _sWHERE.Replace("s.ocode", "d.ocode");
                sSubSTR = sSubSTR.Replace("d.pcode", "d.pcode");
                tmpSTR += sSubSTR;


                if (_iBmanage == 2)
                {
                    sSubSTR = _sWHERE_Set.Replace("d.pcode", "d.pcode");
                    tmpSTR += sSubSTR;
                }
                else
                {
                    sSubSTR = _sWHERE_Prod.Replace("d.pcode", "d.pcode");
                    tmpSTR += sSubSTR;
                }
                 
                // Rows whose product code is 1 are excluded here and in the other production and
                // set-sale branches.
                tmpSTR = tmpSTR + " and d.pcode <> 1";
                tmpSTR = tmpSTR + " AND s.makemode = 1";
            #endregion


            tmpSTR = tmpSTR + " UNION ALL";
            // This part 4 branch takes header rows of makemode 0 documents, counting good output
            // only. For example, qty 10 with badqty 2 gives 8. The s.qty > 0 test further down
            // checks the gross quantity.
            tmpSTR = tmpSTR + " SELECT 4 AS part, s.pcode as pcode, s.scode as scode, s.qty - s.badqty as qty";
            if (_iCalcType == 0)
            {
                tmpSTR += " , s.price_backf as price";
                tmpSTR += " , s.price_backf_novat as price_novat";
            }
            else
            {
                tmpSTR += " , s.price_backa as price";
                tmpSTR += " , s.price_backa_novat as price_novat";
            }
            tmpSTR += " , s.dealdate, s.midx as midx, 0 as seq";
            tmpSTR += " FROM (makelist_m AS s";
            tmpSTR += " INNER JOIN product_m AS p ON (s.pcode = p.code))";

            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }

            sSubSTR = _sWHERE.Replace("d.pcode", "s.pcode");
            tmpSTR += sSubSTR;

            if (_iBmanage == 2)
            {
                sSubSTR = _sWHERE_Set.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }
            else
            {
                sSubSTR = _sWHERE_Prod.Replace("d.pcode", "s.pcode");
                tmpSTR += sSubSTR;
            }

            tmpSTR = tmpSTR + " and s.qty > 0";
            tmpSTR = tmpSTR + " and s.pcode <> 1";
            tmpSTR = tmpSTR + " AND s.makemode = 0";
            }

            tmpSTR += " UNION ALL ";
            // Part 5 holds sales lines with negative qty other than slip_type 11, which are
            // returns. The qty is negated so a return of -4 enters as 4. The unit cost divides the
            // cost amount by the original negative d.qty.
            tmpSTR += " SELECT 5 AS part, d.pcode, d.scode, d.qty * -1 as qty";
            if (_iCalcType == 0)
            {
                tmpSTR += " , (d.cost_amt_backf / d.qty) as price ";
                tmpSTR += " , (d.cost_amt_backf_novat / d.qty) as price_novat ";
            }
            else
            {
                tmpSTR += " , (d.cost_amt_backa / d.qty) as price ";
                tmpSTR += " , (d.cost_amt_backa_novat / d.qty) as price_novat ";
            }
            tmpSTR += " , s.dealdate, s.midx as midx, d.seq as seq";
            tmpSTR += " FROM ((sale_m AS s";
            tmpSTR += " INNER JOIN sale_d AS d ON s.midx = d.midx)";
            tmpSTR += " INNER JOIN product_m AS p ON (d.pcode = p.code and p.set_yn = 0)) ";
            


            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }
            tmpSTR += " AND d.qty < 0 ";
            tmpSTR += " AND d.slip_type <> 11";
            tmpSTR += _sWHERE;
            tmpSTR += _sWHERE_Prod;

            #region 선입선출에 세트 출력

            tmpSTR += " UNION ALL";
            tmpSTR += " SELECT ";
          // Set sale components come in with zero prices, so they depend on the outer buy-price
          // fallback. The alias qnt has no effect, because UNION takes column names from the first
          // select.
          tmpSTR += " 5 as part,  t.pcode as pcode, d.scode, t.qty * -1 as qnt, 0 as price, 0 as price_novat, s.dealdate, s.midx as midx, t.seq as seq ";
            tmpSTR += " FROM (((sale_m AS s ";
            tmpSTR += " INNER JOIN sale_d AS d ON s.midx = d.midx) ";
            tmpSTR += " INNER JOIN sale_d_set AS t ON (d.midx = t.midx AND d.seq = t.seq)) ";
            tmpSTR += " INNER JOIN product_m as p on p.code = t.pcode) ";

            if (Program.G_DBKIND == "MYSQL")
            {
                tmpSTR += " WHERE s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                tmpSTR += " WHERE s.dealdate  >= #" + _sDataFrom + "#";
            }

            // Both filters are rewritten to t.pcode so they match the component product; the set
            // filter is never used here.
            sSubSTR = _sWHERE.Replace("d.pcode", "t.pcode");
            tmpSTR += sSubSTR;
            sSubSTR = _sWHERE_Prod.Replace("d.pcode", "t.pcode");
            tmpSTR += sSubSTR;

            tmpSTR += " AND t.qty < 0 ";
            tmpSTR += " AND d.pcode <> 1 ";
            
            
            tmpSTR += " AND d.slip_type <> 11";

            #endregion



            // Closes the derived table. The inner join keeps only products that have a product_d
            // row for _iOcode, and that row supplies pd.buyprice for the price fallback.
            tmpSTR = tmpSTR + " ) as m";
            tmpSTR = tmpSTR + " inner join product_d as pd on (m.pcode = pd.pcode and pd.ocode = " + _iOcode.ToString() + ")";
            // Rows are grouped by product and scode, then ordered by date. On the same date the
            // part code decides the order, so opening stock comes first and purchases come before
            // moves, edits, production and returns. Changing this order changes which lots the
            // FIFO pass consumes first.
            tmpSTR = tmpSTR + " order by m.pcode, m.scode, m.dealdate, m.part, m.midx, m.seq";
            try
            {
                dt_Temp = GVar.Db2.GetDataTable(tmpSTR, true, true);

            }
            catch (Exception e)
            {
                // Failures are logged under this method's tag, and null is returned instead of
                // rethrowing.
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매입자료]", e.ToString());
                return null;
            }


            return dt_Temp;
        }
    }


}
