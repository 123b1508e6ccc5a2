/*
 * Production cost helpers that read and write the database through GVar.Db2, building each SQL
 * statement as a string. Option values are read from and written to the options table. GetCost
 * adds up a product's cost through bomlist, calling itself for each child and falling back to
 * GetBasePrice at leaf items. The two UpdateMastPrice methods turn makelist_d totals into per-unit
 * prices on makelist_m. GetMissingData and SetOutTableCostInit find or reset zero cost values on
 * sales, with Program.G_APP_CODE and Program.G_DBKIND choosing the SQL dialect.
 */
using MjLib;
using System;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CaldeRel
{
    // 생산계산기
    partial class ProdCalc
    {
        //////////////////////////////////////////////////////////////////////////////////////////
        #region 변수 선언부
        
        public delegate void DgMsgEvtSend(string strMsg);

        #endregion

        //////////////////////////////////////////////////////////////////////////////////////////
        #region 생산계산기 관련 함수

        // SQL 문자열 리터럴에 넣을 값의 작은따옴표를 이스케이프합니다.
        private static string EscapeSqlText(string _value)
        {
            // Doubling each quote keeps the value inside its literal, so a'b becomes a''b; null is
            // returned unchanged.
            return _value == null ? _value : _value.Replace("'", "''");
        }

        // 대상테이블에 대상 코드 상태 변경
        private bool SetRepairState(int _iCode, int _iState)
        {
            string sSql = string.Empty;

            try
            {

                sSql = "";
                sSql = "UPDATE repairlist SET";
                sSql = sSql + " repair_state = " + _iState.ToString();
                sSql += " WHERE";
                sSql = sSql + " code = " + _iCode.ToString();

                // Only a negative count is a failure, so updating zero rows (no repairlist row
                // with that code) still returns true.
                if (GVar.Db2.ExecuteNonQuerySilent(sSql) < 0)
                {
                    System.Console.WriteLine("[" + "복구 대상 키값[" + _iCode.ToString() + "]의 상태값 변경 실패" + "]");

                    GVar.logGlobal2.WriteLineExceptionError("[" + "복구 대상 키값[" + _iCode.ToString() + "]의 상태값 변경 실패" + "]", "");
                    return false;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);

                // An exception is logged with the same message plus the exception text, and gives
                // false, so callers see one failure result for both cases.
                GVar.logGlobal2.WriteLineExceptionError("[" + "복구 대상 키값[" + _iCode.ToString() + "]의 상태값 변경 실패" + "]", ex.ToString());
                return false;
            }

            return true;

        }

        // options 테이블에서 key에 해당하는 문자 값을 돌려 줍니다.
        // key에 해당하는 값이 없으면 디폴트 값 = _default_value를 돌려 줍니다.
        private string OptionGetValue(string _key, string _defaultValue)
        {
            // An empty result gives the default, whether the option is missing or stored as empty
            // text, so an option can never be read back as an empty string.
            string sTemp = GVar.Db2.GetMaxData("options", "optvalue", "optname = '" + EscapeSqlText(_key) + "'", true);
            if (sTemp == string.Empty)
            {
                return _defaultValue;
            }
            else
            {
                return sTemp;
            }
        }


        /// <summary>
        /// Writes one option by updating the existing row or inserting a new one; unlike
        /// SetRepairState, zero affected rows counts as failure here.
        /// </summary>
        private bool OptionSetValue(string _key, string _value)
        {

            string sSql;


            if (GVar.Db2.IsExistRow("options", string.Format("optname='{0}'", EscapeSqlText(_key))))
            {
                // 레코드가 존재할 경우 업데이트
                StringBuilder sb = new StringBuilder();

                sSql = "UPDATE options SET ";
                // The value is formatted by the Db2 append helpers rather than by EscapeSqlText,
                // while the key in the WHERE clause is escaped here.
                GVar.Db2.UpdateAppendA(sb, "optvalue", _value);
                sb.AppendFormat(" WHERE optname = '{0}'", EscapeSqlText(_key));

                sSql += sb.ToString();
                if (GVar.Db2.ExecuteNonQuerySilent(sSql) <= 0)
                {
                    return false;
                }
            }
            else
            {
                // 레코드가 없을 경우 인서트
                StringBuilder sb = new StringBuilder();

                sSql = "INSERT INTO options (optname, optvalue) VALUES (";

                // Both insert values go through InsertAppendA, which builds the comma-separated
                // list that the closing parenthesis ends.
                GVar.Db2.InsertAppendA(sb, _key);
                GVar.Db2.InsertAppendA(sb, _value);
                sb.Append(")");

                sSql += sb.ToString();
                if (GVar.Db2.ExecuteNonQuerySilent(sSql) <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        // 재귀적으로 변하는 값이용 ** iThisLevel 사용하지 마세요 ! 
        private double GetCost(string _sPcode, int _iOcode, int iThisLevel = 1)
        {
            string sSql = string.Empty;

            DataTable dTable = null;

            double dRetVal = 0;

            // Recursion stops below level 20 and that branch adds 0, which also ends a cycle such
            // as A to B to A at the cut.
            if (iThisLevel > 20)
            {
                return dRetVal;
            }


            sSql = "";
            sSql += " SELECT pscode, qnt FROM bomlist";
            sSql = sSql + " WHERE pcode = '" + EscapeSqlText(_sPcode) + "'";


            dTable = GVar.Db2.GetDataTable(sSql, true, true);


            // 하위 자재가 없으면 자기자신의 생산가 또는 마지막 구입가를 사용하라
            if (dTable == null)
            {
                // A failed query (null) and an item with no bomlist rows are both leaf items
                // priced by GetBasePrice.
                dRetVal = GetBasePrice(_sPcode, _iOcode);
                return dRetVal;
            }

            if (dTable.Rows.Count == 0)
            {
                dRetVal = GetBasePrice(_sPcode, _iOcode);
                return dRetVal;
            }

            double dMult = 0;

            // If every row points to the item itself, all rows are skipped and the result is 0,
            // not the base price.
            for (int i = 0; i < dTable.Rows.Count; i++)
            {
                DataRow Row = dTable.Rows[i];


                //자기 자신이면 그 행은 건너뛰고 나머지 자재를 계속 합산합니다. = 거의 발생하지 않습니다.
                if (Row["pscode"].ToString() == _sPcode)
                {
                    continue;
                }

                // Each child cost is multiplied by its bill quantity and summed; for children
                // costing 100 and 40 with qnt 2 and 3 the result is 100*2 + 40*3 = 320. Each child
                // is one level deeper; its siblings share that level.
                dMult = GetCost(Row["pscode"].ToString(), _iOcode, iThisLevel + 1) * double.Parse(Row["qnt"].ToString());

                dRetVal = dRetVal + dMult;


            }


            dTable = null;


            return dRetVal;

        }



        // 상품 또는 삼품세트의 최근 매입가 구하기
        private double GetBasePrice(string _sPCode, int _iOcode)
        {
            double dRetVal = 0;

            string sSql = string.Empty;
            DataTable dTable = null;

            sSql = "";
            sSql += "SELECT a.buyprice FROM product_d AS a WHERE";
            sSql = sSql + " a.pcode = " + "'" + EscapeSqlText(_sPCode) + "'";
            sSql = sSql + " AND a.ocode = " + _iOcode.ToString();

            // Only the first returned row is used; no row, or a failed query, gives 0.
            dTable = GVar.Db2.GetDataTable(sSql, true, true);

            // 매입가 구하기 실패
            if (dTable == null)
            {
                return 0;
            }


            if (dTable.Rows.Count > 0)
            {
                dRetVal = double.Parse(dTable.Rows[0]["buyprice"].ToString());
            }


            dTable = null;

            return dRetVal;
        }


        // 당기 생산수량으로 나누주어 주 생산제품의 재료비를 구합니다.(전체 합계)
        //백앤드
        private void UpdateMastPrice_F(string _sMidx, out double _dTemp_jejo, out double _dTemp_jejo_Novat)
        {
            string sSql = string.Empty;
            string sSum = string.Empty;
            string sTemp_qnt = string.Empty;

            string sSum_NoVAT = string.Empty;
            string sTemp_qnt_NoVAT = string.Empty;

            _dTemp_jejo = 0;

            // _sMidx is placed into the SQL as given, so it must be numeric text; an empty scalar
            // means there is no total and the whole first step is skipped.
            sSql = "SELECT SUM(a.qty * a.price_backf) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;

            sSum = GVar.Db2.ExecuteScalar(sSql, true);

            if (sSum != "")
            {
                sSql = "UPDATE makelist_m AS a SET";
                // The total material cost is divided by good output (qty minus badqty); 1000 over
                // 12 made with 2 bad gives 100 per unit. With no good output (qty equals badqty)
                // the price is left as it is and 0 is given back.
                sSql = sSql + " a.price_backf = (" + double.Parse(sSum).ToString() + " / (a.qty - a.badqty))";
                sSql += " WHERE";
                sSql = sSql + " a.midx = " + _sMidx;
                sSql += " AND a.qty <> a.badqty";



                GVar.Db2.ExecuteNonQuerySilent(sSql);



                // The good quantity is read again to compute the value handed back: a total of
                // 1000 over 10 good units gives 100. An empty read is taken as 1, which gives back
                // the total itself, and a zero quantity leaves 0.
                sSql = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;

                sTemp_qnt = GVar.Db2.ExecuteScalar(sSql, true);

                if (sTemp_qnt == "")
                {
                    sTemp_qnt = "1";
                }

                if (double.Parse(sTemp_qnt) != 0) _dTemp_jejo = double.Parse(sSum) / double.Parse(sTemp_qnt);
            }


            // The VAT-free column gets the same steps on its own, so each out value is 0 unless
            // its own total exists; both are assigned on every path that returns normally.
            _dTemp_jejo_Novat = 0;

            sSql = "SELECT SUM(a.qty * a.price_backf_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;

            sSum_NoVAT = GVar.Db2.ExecuteScalar(sSql, true);

            if (sSum_NoVAT != "")
            {
                sSql = "UPDATE makelist_m AS a SET";
                sSql = sSql + " a.price_backf_novat = (" + double.Parse(sSum_NoVAT).ToString() + " / (a.qty - a.badqty))";
                sSql += " WHERE";
                sSql = sSql + " a.midx = " + _sMidx;
                sSql += " AND a.qty <> a.badqty";

                GVar.Db2.ExecuteNonQuerySilent(sSql);


                sSql = "SELECT a.qty - a.badqty AS qty FROM makelist_m AS a WHERE a.midx = " + _sMidx;

                sTemp_qnt_NoVAT = GVar.Db2.ExecuteScalar(sSql, true);

                if (sTemp_qnt_NoVAT == "")
                {
                    sTemp_qnt_NoVAT = "1";
                }

                if (double.Parse(sTemp_qnt_NoVAT) != 0) _dTemp_jejo_Novat = double.Parse(sSum_NoVAT) / double.Parse(sTemp_qnt_NoVAT);

            }
        }

        // 당기 생산수량으로 나누주어 주 생산제품의 재료비를 구합니다.(전체 합계)
        //앞단
        private void UpdateMastPrice_A(string _sMidx)
        {
            string sSql = string.Empty;
            string sSum = string.Empty;

            string sSum_NoVAT = string.Empty;

            // Does the same as UpdateMastPrice_F for the price_backa columns, but returns nothing,
            // and rows whose qty equals badqty are again left unchanged.
            sSql = "SELECT SUM(a.qty * a.price_backa) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;

            sSum = GVar.Db2.ExecuteScalar(sSql, true);

            if (sSum != "")
            {
                sSql = "UPDATE makelist_m AS a SET";
                sSql = sSql + " a.price_backa = (" + double.Parse(sSum).ToString() + " / (a.qty - a.badqty))";
                sSql += " WHERE";
                sSql = sSql + " a.midx = " + _sMidx;
                sSql += " AND a.qty <> a.badqty";


                GVar.Db2.ExecuteNonQuerySilent(sSql);
            }


            sSql = "SELECT SUM(a.qty * a.price_backa_novat) AS total from makelist_d AS a WHERE a.midx = " + _sMidx;

            sSum_NoVAT = GVar.Db2.ExecuteScalar(sSql, true);

            if (sSum_NoVAT != "")
            {
                sSql = "UPDATE makelist_m AS a SET";
                sSql = sSql + " a.price_backa_novat = (" + double.Parse(sSum_NoVAT).ToString() + " / (a.qty - a.badqty))";
                sSql += " WHERE";
                sSql = sSql + " a.midx = " + _sMidx;
                sSql += " AND a.qty <> a.badqty";

                GVar.Db2.ExecuteNonQuerySilent(sSql);
            }

        }

        //  원가가 0(없는 데이터)인 판매 상품을 찾아냅니다
        private DataTable GetMissingData(string _ocode)
        {
            DataTable dTable = null;

            string sSql = "";

            // Finds sale lines that have a price but no cost in either column, that have a nonzero
            // purchase price, and that are not yet in repairlist. The LEFT JOIN with r.key_code IS
            // NULL keeps only lines that have no repairlist match.
            sSql = "SELECT s.pcode, MIN(s.data_created) AS data_created, sm.dealdate";
            // The joins are nested in parentheses one per join, the Access style of chaining
            // joins, so an added join needs one more opening parenthesis here.
            sSql += " FROM (((((sale_d AS s";
            sSql += " INNER JOIN sale_m as sm on (s.midx = sm.midx))";

            // For app code 53, pcode is compared with key_code directly; otherwise CStr first
            // turns pcode into text so that it matches key_code.
            if (Program.G_APP_CODE == 53)
            {
                sSql += " LEFT JOIN repairlist AS r ON (s.pcode = r.key_code))";
            }
            else
            {
                sSql += " LEFT JOIN repairlist AS r ON (CStr(s.pcode) = r.key_code))";
            }

            sSql += " INNER JOIN product_m AS p ON (p.code = s.pcode))";
            sSql += " INNER JOIN product_d AS pd ON (p.code = pd.pcode))";
            sSql += " INNER JOIN buy_d AS bd ON (s.pcode = bd.pcode))";
            sSql += " WHERE";
            sSql += " s.cost_amt_backf = 0 AND s.cost_amt_backa = 0 AND s.price <> 0 AND r.key_code IS NULL";
            sSql += " AND bd.price <> 0 AND pd.buyprice <> 0";

            sSql = sSql + " AND pd.ocode = " + _ocode;

            // Grouping also includes midx and data_created, so each sale line stays a separate row
            // and the output is ordered by creation time.
            sSql += " GROUP BY s.pcode, s.midx, s.data_created, sm.dealdate";
            sSql += " ORDER BY s.data_created";

            dTable = GVar.Db2.GetDataTable(sSql, true, true);


            // Both branches give back dTable, so callers get null only when the query fails.
            if (dTable == null)
            {
                return null;
            }
            else
            {
                return dTable;
            }
        }

        #endregion

        // 원가율 초기화
        private void SetOutTableCostInit(int _iOcode_Sub, DateTime _dtDate_Sub, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set)
        {
            string sSql = string.Empty;


            // Sets both cost fields to 0 on sale rows for prodset products with bmanage 2 that
            // have a product_d row for the given ocode.
            sSql += " UPDATE (((sale AS s ";
            sSql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSql = sSql + " INNER JOIN product_d AS d ON (p.code = d.pcode AND d.ocode = " + _iOcode_Sub.ToString() + "))";
            sSql += " INNER JOIN prodset AS t on s.pcode = t.pcode )";
            sSql += " SET s.cost_back = 0 ";
            sSql += " , s.cost_back_novat = 0 ";

            // MySQL takes the date as a quoted string, while the other dialect needs # delimiters
            // around it.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSql = sSql + " WHERE s.dealdate >= '" + _dtDate_Sub.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                sSql = sSql + " WHERE s.dealdate >= #" + _dtDate_Sub.ToString("yyyy-MM-dd") + "#";
            }

            // Rows with zero quantity and rows with gatype 2 are left unchanged.
            sSql += " AND s.qnt <> 0";
            sSql += " AND s.gatype <> 2";

            // The caller's fragments come after fixed conditions, so each one must begin with its
            // own AND, or be empty.
            sSql += _sWHERE;
            sSql += _sWHERE_Prod;


            GVar.Db2.ExecuteNonQuerySilent(sSql);
        }
    }
}
