/*
 * Builds and runs the SQL that gathers stock movements for a cost calculation, and drives that
 * calculation month by month. GetInDataTable_Ver2 merges opening balances, purchases, transfers
 * in, stock edits, production and outgoing sales into one list. Each row is tagged with a part
 * number for its source and sorted by product, store and date. GetOutBeforeDataTable_Ver2 and its
 * _cosmic variant total outgoing quantities per product and store over a date range, and the two
 * return lookups find the latest earlier positive-quantity sale code. TotalCalc_Ver3_Mast seeds
 * calcmonthlist_temp once through SetTotalDate_Ver3, runs the FiFo and MoveAvg calculations for
 * each month not yet marked, marks each month through EndTotalMonth_Ver3, and finally sets the
 * option "실시간이익계산1회성" to "1" so later calls return at once. Most queries switch between quoted
 * dates with IF on MySQL and #-delimited dates with IIF otherwise, based on Program.G_DBKIND.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CaldeRel
{
    partial class ProdCalc
    {
        #region 선입선출
        /// <summary>
        /// 선입선출 기간내 입고자료
        /// </summary>
        private System.Data.DataTable GetInDataTable_Ver2(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            // Stays null until the query runs; on an exception the method returns null, but an
            // empty result is returned as an empty table rather than null.
            System.Data.DataTable dt = null;
            string _sql = string.Empty;

            _sql = "";
            //입고
            _sql += " SELECT  m.part, m.pcode, m.scode, m.qnt, ";

            #region 재고수정 시 원본재고의 단가사용 설정
            //재고수정 시 원본재고의 단가사용 설정
            if (Program.G_StockMoveIntactly == 0)
            {
                // When G_StockMoveIntactly is 0, a row from any source other than part 1
                // (purchases) whose price is 0 takes pd.buyprice, the product price for the
                // requested ocode joined at the end. For example, an edit row with price 0 and
                // buyprice 1200 comes out with price 1200, while a purchase row keeps its own
                // computed price.
                if (Program.G_DBKIND == "MYSQL")
                {
                    _sql += " IF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price,";
                }
                else
                {
                    _sql += " IIF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price,";
                }
            }
            else
            {
                // With G_StockMoveIntactly set to anything but 0, every source passes its price
                // through unchanged, including zero prices.
                _sql += " m.price AS price,";
            }

            // Unlike price, this zero-price fallback for price_novat applies whatever
            // G_StockMoveIntactly is, and it uses the same pd.buyprice value.
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " IF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat,";
            }
            else
            {
                _sql += " IIF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat,";
            }
            #endregion

            // Every branch of the union below must yield eight columns in this order: part, pcode,
            // scode, qnt, price, price_novat, dealdate, code. The outer select refers to them
            // through the derived table m.
            _sql += " m.dealdate, m.code";
            _sql += " FROM (";
            // 재고조정            
            _sql += " SELECT 0 AS part, s.pcode, s.scode, s.qnt";

            // The opening balance row keeps the stored price, and its price without VAT is the
            // stored price minus vatprice.
            _sql += ", s.price";
            _sql += ", (s.price - s.vatprice) AS price_novat";

            // Opening rows take their date from indate and a constant code of '0', so they can
            // sort against the dated movements that follow them.
            _sql += ", s.indate AS dealdate, '0' AS code";
            _sql += " FROM product_m AS p, invn_base AS s";
            _sql += " WHERE p.code = s.pcode";
            // The balance month is matched by exact string equality, so _sLastMon must use the
            // same text form as invn_base.yyyymm.
            _sql += " AND s.yyyymm = '" + _sLastMon + "'";             // 시작일 - 1 마지막달 조회
            // Products with bmanage 2 are left out of the ordinary branches here; only the
            // set-sale branch at the end joins product_m on bmanage = 2.
            _sql += " AND p.bmanage <> 2";
            // The filter strings are appended directly after an existing condition, so each one
            // must be empty or begin with " AND". They must also use the aliases s and p.
            _sql += _sWHERE;
            // _iBmanage 2 selects the set-product filter, and any other value selects the ordinary
            // product filter.
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " UNION ALL ";
            // 매입자료
            _sql += " SELECT 1 AS part, s.pcode, s.scode, s.qnt";
            // A purchase's unit price is derived from its line total. For example, total 11000,
            // tax 1000 and qnt 10 give price 1100 and price_novat 1000. The qnt > 0 condition
            // below keeps the divisor from being zero.
            _sql += " , (s.total/s.qnt) AS price";
            _sql += " , ((s.total-s.tax)/s.qnt) AS price_novat";
            _sql += " , s.dealdate, s.code ";
            _sql += " FROM buy AS s, product_m AS p ";
            _sql += " WHERE s.pcode = p.code";
            // MySQL gets a quoted date string; the other engine gets a literal in # delimiters.
            if (Program.G_DBKIND == "MYSQL")
            {
                // Only a lower date bound is applied, so every purchase from _sDataFrom onward is
                // read. The same holds for every branch of this query.
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            _sql += " AND s.qnt > 0";
            // Rows with gatype 2 are excluded here and in the sale branches.
            _sql += " AND s.gatype <> 2";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " UNION ALL ";
            // 입고이동
            _sql += " SELECT 2 AS part, s.pcode, s.scode_i AS scode, s.qnt, s.price_back as price, s.price_back_novat as price_novat, s.dealdate, s.code";
            // Transfers are counted on the receiving side: the store comes from scode_i and the
            // price from price_back. The qnt <> 0 condition admits negative quantities.
            _sql += " FROM invn_move AS s, product_m AS p";
            _sql += " WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }
            _sql += " AND s.qnt <> 0";
            _sql += " AND p.bmanage <> 2";
            // The caller's filter is written against s.ocode and s.scode, so both are renamed to
            // the receiving-side columns. For example, " AND s.scode = 3" becomes " AND s.scode_i
            // = 3". This is a plain text replace, so any other column name containing those
            // substrings changes too.
            string strWHERE_edit = _sWHERE.Replace("s.ocode", "s.ocode_i");
            strWHERE_edit = strWHERE_edit.Replace("s.scode", "s.scode_i");
            _sql += strWHERE_edit;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " UNION ALL ";
            // 재고수정
            _sql += " SELECT 3 AS part, s.pcode, s.scode, s.qnt, s.price as price, s.price as price_novat, s.dealdate, s.code";
            // Stock edits use their single price for both price columns. Only increases (qnt > 0)
            // count as inbound; decreases are summed as outgoing in GetOutBeforeDataTable_Ver2.
            _sql += " FROM invn_edit AS s, product_m AS p";
            _sql += " WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }
            _sql += " AND s.qnt > 0";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            // With G_JEGOPROYN, component lines of makelist_d for masters with makemode -1 are
            // added under part 4, the same tag used by the breakdown branch below.
            if (Program.G_JEGOPROYN)
            {
                _sql += " UNION ALL ";
                // 제어생산
                _sql += " SELECT 4 AS part, d.pcode, s.scode, d.qnt, d.price, d.price as price_novat, s.dealdate, s.code";
                _sql += " FROM makelist_m AS s, makelist_d AS d";
                _sql += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";
                if (Program.G_DBKIND == "MYSQL")
                {
                    _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
                }
                else
                {
                    _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
                }
                _sql += " AND d.qnt <> 0";
                _sql += " AND s.maketype <> 3";
                _sql += " AND s.makemode = -1";    // +인데 마이너스로 잡아서 처리함
                // Quantity and product code live on the detail table d in this branch, so the
                // caller's filter is redirected to it. _sWHERE_Prod on the next line is appended
                // without that rewrite.
                string strWHERE_make = _sWHERE.Replace("s.qnt", "d.qnt");
                strWHERE_make = strWHERE_make.Replace("s.pcode", "d.pcode");
                _sql += strWHERE_make;
                _sql += _sWHERE_Prod;
            }
            // Master production rows are taken when maketype is neither 1 nor 3. When G_JEGOPROYN
            // is on, only rows with makemode 1 are taken, so they do not overlap the detail branch
            // above.
            _sql += " UNION ALL ";
            // 생산해체
            _sql += " SELECT 4 AS part, s.pcode, s.scode, s.qnt, s.price, s.price as price_novat, s.dealdate, s.code";
            _sql += " FROM makelist_m AS s, product_m AS p ";
            _sql += " WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }
            _sql += " AND s.qnt <> 0";
            _sql += " AND s.maketype <> 1";
            _sql += " AND s.maketype <> 3";
            if (Program.G_JEGOPROYN)
            {
                _sql += " AND s.makemode = 1";
            }
            // This branch always uses the ordinary product filter, whatever _iBmanage is.
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            _sql += " UNION ALL ";
            // 출고
            _sql += " SELECT 5 AS part, s.pcode, s.scode, s.qnt*-1 AS qnt,";
            // Only negative sale quantities are read, and they are flipped to positive. The unit
            // cost divides by the original negative qnt, so price has the opposite sign to
            // cost_back.
            _sql += " s.cost_back/s.qnt AS price,";
            _sql += " s.cost_back_novat/s.qnt AS price_novat,";
            _sql += " s.dealdate, s.code";
            // Together with the set branch, this is the only source whose quantity is negated on
            // the way in.
            _sql += " FROM sale AS s, product_m AS p ";
            _sql += " WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND p.bmanage <> 2";
            _sql += " AND s.gatype <> 2";
            _sql += _sWHERE;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " UNION ALL ";
            // 세트출고
            _sql += " SELECT 5 AS part, t.pscode AS pcode, s.scode, (t.qnt * s.qnt)*-1 AS qnt,";
            // Each set sale becomes one row per component from prodset. The set quantity is
            // multiplied by the component quantity and negated; for example, a set sale of -2 with
            // t.qnt 3 gives 6. The price is 0, so with G_StockMoveIntactly 0 the outer select
            // substitutes buyprice.
            _sql += " 0 AS price, 0 AS price_novat, s.dealdate, s.code";
            _sql += " FROM (sale AS s";
            _sql += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            _sql += " INNER JOIN prodset as t ON s.pcode = t.pcode";
            // This repeats the join condition and bmanage = 2 already limits the join, so only set
            // products reach this branch.
            _sql += " WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                _sql += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND s.gatype <> 2";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            // Closes the union as derived table m, which the outer columns and the price fallback
            // refer to.
            _sql += " ) AS m";
            // The inner join drops every row whose pcode has no product_d entry for the given
            // ocode. The ORDER BY that follows uses ordinal 3 for scode and 1 for part. Rows
            // therefore come grouped by product, then store, then date, with lower part numbers
            // first on the same date and code breaking the last ties.
            _sql += " INNER JOIN product_d AS pd ON (m.pcode = pd.pcode AND pd.ocode = " + _iOcode.ToString() + ")";
            // 정렬
            _sql += " ORDER BY m.pcode, 3, m.dealdate, 1, m.code";

            // Any database error is logged under its own tag and turned into a null return, so
            // callers must check for null before reading rows.
            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 기간내 매입자료]", _e.ToString());
                return null;
            }
            return dt;
        }

        /// <summary>
        /// 선입선출 이월출고자료
        /// </summary>
        private System.Data.DataTable GetOutBeforeDataTable_Ver2(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            System.Data.DataTable dt = null;
            string _sql = string.Empty;
            // Holds the caller's filter after it is renamed to the sending-side transfer columns.
            string strWHERE_invn = string.Empty;

            _sql = "";

            // The first column is an unnamed source tag (1 to 5) that is used only for sorting.
            // Each branch returns one summed quantity per product and store.
            _sql += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt FROM sale";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                // BETWEEN includes both ends, so sales dated exactly _sDataFrom or _sDataTo are
                // counted.
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            _sql += " AND s.qnt > 0";
            _sql += " AND s.gatype <> 2";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            _sql += " GROUP BY s.pcode, s.scode";
            _sql += " UNION ALL ";

            // Transfers are counted on the sending side, keyed by scode_o. qnt <> 0 keeps the sign
            // of each row in the sum.
            _sql += "SELECT 2, s.pcode, s.scode_o AS scode, SUM(s.qnt) AS sumqnt FROM invn_move";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt <> 0";
            _sql += " AND p.bmanage <> 2";
            // For example, " AND s.scode = 3" becomes " AND s.scode_o = 3" so the filter matches
            // the sending store.
            strWHERE_invn = _sWHERE.Replace("s.ocode", "s.ocode_o");
            strWHERE_invn = strWHERE_invn.Replace("s.scode", "s.scode_o");
            _sql += strWHERE_invn;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " GROUP BY s.pcode, s.scode_o";
            _sql += " UNION ALL ";

            // Stock edit decreases are summed and negated so that they read as positive outgoing
            // quantity; for example, edits of -3 and -2 give sumqnt 5.
            _sql += "SELECT 3, s.pcode, s.scode, SUM(s.qnt)*-1 AS sumqnt FROM invn_edit";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " GROUP BY s.pcode, s.scode";
            _sql += " UNION ALL ";
            // 제어생산
            _sql += " SELECT 4, d.pcode";
            // With G_JEGOPROYN, the store comes from each detail line and quantities are signed by
            // the master's makemode. Otherwise the store comes from the master and detail
            // quantities are summed as they are.
            if (Program.G_JEGOPROYN)
            {
                _sql += ", d.scode";
                _sql += ", SUM(d.qnt*s.makemode) AS sumqnt";
            }
            else
            {
                _sql += ", s.scode";
                _sql += ", SUM(d.qnt) AS sumqnt";
            }
            _sql += " FROM makelist_m AS s, makelist_d AS d";
            // product_m is joined to the master's pcode, not to the component's, so p conditions
            // test the finished product.
            _sql += " , product_m AS p WHERE s.pcode = p.code AND s.code = d.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND d.qnt <> 0";
            _sql += " AND s.maketype <> 2";    // 해체는 제외
            string strWHERE_make = _sWHERE.Replace("s.qnt", "d.qnt");
            strWHERE_make = strWHERE_make.Replace("s.pcode", "d.pcode");
            _sql += strWHERE_make;
            // The flag also decides which product filter applies to the components: the ordinary
            // one with G_JEGOPROYN, the set one without it. Both are rewritten to d.pcode.
            if (Program.G_JEGOPROYN)
            {
                _sql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");
            }
            else
            {
                _sql += _sWHERE_Set.Replace("s.pcode", "d.pcode");
            }

            if (Program.G_JEGOPROYN)
            {
                _sql += " GROUP BY d.pcode, d.scode";
            }
            else
            {
                _sql += " GROUP BY d.pcode, s.scode";
            }
            _sql += " UNION ALL ";

            // Purchase returns (negative qnt) are negated into outgoing quantity; for example, -4
            // becomes 4.
            _sql += " SELECT 5, s.pcode, s.scode, SUM(s.qnt) * -1 AS sumqnt FROM buy";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND p.bmanage <> 2";
            _sql += " AND s.gatype <> 2";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            _sql += " GROUP BY s.pcode, s.scode";

            // The extra sales branch runs only when a set filter was given. It carries tag 1 like
            // ordinary sales, but has no bmanage condition, so set products are counted under
            // their own code.
            if (_sWHERE_Set != "")
            {
                _sql += " UNION ALL ";

                _sql += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt";
                _sql += " FROM (sale AS s";
                _sql += " INNER JOIN product_m AS p on (s.pcode = p.code))";
                if (Program.G_DBKIND == "MYSQL")
                {
                    _sql += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    _sql += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }
                _sql += " AND s.qnt > 0";
                _sql += " AND s.gatype <> 2";
                _sql += _sWHERE;
                _sql += _sWHERE_Set;
                _sql += " GROUP BY s.pcode, s.scode ";
            }
            // pcode is named by its alias and scode and the tag by position, so rows come out by
            // product, store, then source tag.
            _sql += " ORDER BY pcode, 3, 1";

            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 이월출고자료]", _e.ToString());
                return null;
            }

            // Unlike GetInDataTable_Ver2, both a failed query and an empty result come back as
            // null, so callers cannot tell the two apart.
            if (dt == null)
                return null;

            if (dt.Rows.Count == 0)
                return null;

            return dt;
        }

        /// <summary>
        /// Follows GetOutBeforeDataTable_Ver2, except that its production branch takes only
        /// maketype 3 and always uses the product filter. It also adds branches that spread set
        /// sales, transfers, edits and production across the components listed in prodset.
        /// </summary>
        private System.Data.DataTable GetOutBeforeDataTable_Ver2_cosmic(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            System.Data.DataTable dt = null;
            string _sql = string.Empty;
            string strWHERE_invn = string.Empty;

            _sql = "";

            _sql += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt FROM sale";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt > 0";
            _sql += " AND s.gatype <> 2";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            _sql += " GROUP BY s.pcode, s.scode";
            _sql += " UNION ALL ";

            _sql += "SELECT 2, s.pcode, s.scode_o AS scode, SUM(s.qnt) AS sumqnt FROM invn_move";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt <> 0";
            _sql += " AND p.bmanage <> 2";
            strWHERE_invn = _sWHERE.Replace("s.ocode", "s.ocode_o");
            strWHERE_invn = strWHERE_invn.Replace("s.scode", "s.scode_o");
            _sql += strWHERE_invn;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " GROUP BY s.pcode, s.scode_o";
            _sql += " UNION ALL ";

            _sql += "SELECT 3, s.pcode, s.scode, SUM(s.qnt)*-1 AS sumqnt FROM invn_edit";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND p.bmanage <> 2";
            _sql += _sWHERE;
            if (_iBmanage == 2)
            {
                _sql += _sWHERE_Set;
            }
            else
            {
                _sql += _sWHERE_Prod;
            }
            _sql += " GROUP BY s.pcode, s.scode";
            _sql += " UNION ALL ";
            // 제어생산
            _sql += " SELECT 4, d.pcode";
            if (Program.G_JEGOPROYN)
            {
                _sql += ", d.scode";
                _sql += ", SUM(d.qnt*s.makemode) AS sumqnt";
            }
            else
            {
                _sql += ", s.scode";
                _sql += ", SUM(d.qnt) AS sumqnt";
            }
            _sql += " FROM makelist_m AS s, makelist_d AS d";
            _sql += " , product_m AS p WHERE s.pcode = p.code AND s.code = d.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND d.qnt <> 0";
            // Only maketype 3 rows count here, whereas GetOutBeforeDataTable_Ver2 takes every
            // maketype except 2.
            _sql += " AND s.maketype = 3";
            string strWHERE_make = _sWHERE.Replace("s.qnt", "d.qnt");
            strWHERE_make = strWHERE_make.Replace("s.pcode", "d.pcode");
            _sql += strWHERE_make;
            _sql += _sWHERE_Prod.Replace("s.pcode", "d.pcode");
            if (Program.G_JEGOPROYN)
            {
                _sql += " GROUP BY d.pcode, d.scode";
            }
            else
            {
                _sql += " GROUP BY d.pcode, s.scode";
            }
            _sql += " UNION ALL ";

            _sql += " SELECT 5, s.pcode, s.scode, SUM(s.qnt) * -1 AS sumqnt FROM buy";
            _sql += " AS s, product_m AS p WHERE s.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += " AND p.bmanage <> 2";
            _sql += " AND s.gatype <> 2";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod;
            _sql += " GROUP BY s.pcode, s.scode";
            _sql += " UNION ALL ";

            // Each set sale is spread over its components: component qnt times set qnt, summed per
            // component and store. qnt <> 0 admits both signs, unlike the > 0 test in the plain
            // sales branch.
            _sql += "SELECT 1, t.pscode AS pcode, s.scode, SUM(t.qnt * s.qnt) AS sumqnt";
            _sql += " FROM ((sale AS s";
            _sql += " INNER JOIN product_m AS p on s.pcode = p.code)";
            _sql += " INNER JOIN prodset AS t ON s.pcode = t.pcode)";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt <> 0";
            _sql += " AND s.gatype <> 2";
            _sql += _sWHERE;
            // The product filter is moved from s.pcode to t.pcode, so it is tested against the set
            // code that prodset links from.
            _sql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            _sql += " GROUP BY t.pscode, s.scode ";
            _sql += " UNION ALL ";

            _sql += "SELECT 2, t.pscode AS pcode, s.scode_o AS scode,";
            // A SUM that comes out null is replaced with 0. The MySQL branch uses IFNULL and the
            // other branch uses IIF with ISNULL.
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " ifnull(SUM(t.qnt * s.qnt), 0) as sumqnt ";
            }
            else
            {
                _sql += " IIF(ISNULL(SUM(t.qnt * s.qnt)), 0, SUM(t.qnt * s.qnt)) as sumqnt";
            }

            _sql += " FROM (invn_move AS s";
            _sql += " INNER JOIN product_m AS p ON s.pcode = p.code) ";
            _sql += " INNER JOIN prodset AS t on s.pcode = t.pcode";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt <> 0";
            strWHERE_invn = _sWHERE.Replace("s.ocode", "s.ocode_o");
            strWHERE_invn = strWHERE_invn.Replace("s.scode", "s.scode_o");
            _sql += strWHERE_invn;
            _sql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            _sql += " GROUP BY t.pscode, s.scode_o";
            _sql += " UNION ALL ";

            _sql += "SELECT 3, t.pscode AS pcode, s.scode,";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " ifnull(SUM(t.qnt * s.qnt) * -1, 0) as sumqnt ";
            }
            else
            {
                _sql += " IIF(ISNULL(SUM(t.qnt * s.qnt) * -1), 0, SUM(t.qnt * s.qnt) * -1) as sumqnt";
            }

            // In this branch prodset is joined before product_m, and product_m is matched on
            // t.pcode instead of s.pcode.
            _sql += " FROM (invn_edit AS s";
            _sql += " INNER JOIN prodset AS t on s.pcode = t.pcode)";
            _sql += " INNER JOIN product_m AS p ON t.pcode = p.code";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.qnt < 0";
            _sql += _sWHERE;
            _sql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            _sql += " GROUP BY t.pscode, s.scode";

            _sql += " UNION ALL ";

            // Production lines whose component appears as a set component (d.pcode = t.pscode) are
            // summed, negated and replaced with 0 when null. This branch has no d.qnt filter.
            _sql += "SELECT 4, d.pcode, s.scode,";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " ifnull(SUM(d.qnt) * -1, 0) as sumqnt ";
            }
            else
            {
                _sql += " IIF(ISNULL(SUM(d.qnt) * -1), 0, SUM(d.qnt) * -1) as sumqnt";
            }
            _sql += " FROM ((makelist_m AS s";
            _sql += " INNER JOIN makelist_d AS d ON s.code=d.code)";
            _sql += " INNER JOIN product_m AS p ON s.pcode=p.code)";
            _sql += " INNER JOIN prodset AS t ON d.pcode = t.pscode";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                _sql += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }
            _sql += " AND s.maketype=3";    // 해체는 제외
            _sql += _sWHERE;
            _sql += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            _sql += " GROUP BY d.pcode, s.scode";

            // 정렬
            _sql += " ORDER BY pcode, 3, 1";

            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 이월출고자료]", _e.ToString());
                return null;
            }

            // A failed query and an empty result both return null, as in the other outgoing-data
            // method.
            if (dt == null)
                return null;

            if (dt.Rows.Count == 0)
                return null;

            return dt;
        }

        // 최신월 정보 받아오기
        private string GetLastBeginMonth_Ver2(DateTime _dtDate)
        {
            string _sMonth = string.Empty;
            string _sql = string.Empty;
            System.Data.DataTable dt = null;
            int _xMonth = 0;

            // The date is reduced to its yyyyMM digits as an integer, so the query compares
            // numbers rather than text.
            _xMonth = int.Parse(_dtDate.ToString("yyyyMM"));
            // Finds the latest cust_base month at or before the given month.
            _sql = string.Format("SELECT MAX(yyyymm) FROM cust_base WHERE yyyymm <= {0}", _xMonth);
            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
                // With no matching rows, MAX yields a null and ToString on DBNull gives an empty
                // string, which the check below treats as missing.
                if (dt != null && dt.Rows.Count > 0)
                    _sMonth = dt.Rows[0][0].ToString();
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[최신월 조회]", _e.ToString());
            }
            // A missing, zero or too-short result, including a failed query, becomes "0000-00".
            // Otherwise a dash is inserted after the fourth character, giving the year-dash-month
            // form.
            if (_sMonth == string.Empty || _sMonth == "0" || _sMonth.Length < 4)
            {
                _sMonth = "0000-00";
            }
            else
            {
                _sMonth = _sMonth.Insert(4, "-");
            }
            return _sMonth;
        }

        /// <summary>
        /// 반품자료 조회
        /// </summary>
        private System.Data.DataTable GetReturnDataTable_Ver2(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            System.Data.DataTable dt = null;
            string _sql = string.Empty;

            _sql = string.Empty;
            _sql = "select MAX(code) AS code from sale";
            _sql = _sql + " where ocode = " + _iOcode.ToString();
            _sql = _sql + "  and scode = " + _scode.ToString();
            _sql = _sql + "  and pcode = '" + _pcode + "'";
            _sql = _sql + "  and ccode = '" + _ccode + "'";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql = _sql + "  and dealdate < '" + _dealdate + "'";
            }
            else
            {
                _sql = _sql + "  and dealdate < #" + _dealdate + "#";
            }
            _sql += "  and qnt > 0";

            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 반품자료검색]", _e.ToString());
                return null;
            }

            if (dt == null)
                return null;

            // MAX over no rows still returns one row holding null, so that row is treated the same
            // as an empty table.
            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
                return null;

            return dt;
        }

        /// <summary>
        /// Looks up the same kind of earlier sale, but on the same day: among positive sales dated
        /// exactly _dealdate it takes the highest code below _skey. The comparison is on text, so
        /// codes order as strings.
        /// </summary>
        private System.Data.DataTable GetReturnDataTable_Ver2_Today(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            System.Data.DataTable dt = null;
            string _sql = string.Empty;

            _sql = string.Empty;
            _sql = "select MAX(code) AS code from sale";
            _sql = _sql + " where ocode = " + _iOcode.ToString();
            _sql = _sql + "  and scode = " + _scode.ToString();
            _sql = _sql + "  and pcode = '" + _pcode + "'";
            _sql = _sql + "  and ccode = '" + _ccode + "'";
            if (Program.G_DBKIND == "MYSQL")
            {
                _sql = _sql + "  and dealdate = '" + _dealdate + "'";
            }
            else
            {
                _sql = _sql + "  and dealdate = #" + _dealdate + "#";
            }
            _sql = _sql + "  and code < '" + _skey + "'";
            _sql += "  and qnt > 0";

            try
            {
                dt = GVar.Db2.GetDataTable(_sql, true, true);
            }
            catch (Exception _e)
            {
                GVar.logGlobal2.WriteLineExceptionError("[선입선출 반품자료검색]", _e.ToString());
                return null;
            }

            if (dt == null)
                return null;

            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
                return null;

            return dt;
        }
        /// <summary>
        /// byte[] 를 String 으로 변환
        /// </summary>
        private String ReturnBufferValue(byte[] _Byte)
        {
            String _result = string.Empty;
            byte[] buf = _Byte;
            // Decodes the whole array as UTF-8; a null array throws when its Length is read.
            String str = Encoding.UTF8.GetString(buf, 0, buf.Length);
            buf = null;

            _result = str;
            return _result;
        }
        #endregion

        #region 이익 및 누적금액 계산
        /// <summary>
        /// The option "실시간이익계산1회성" works as a run-once switch: once it is "1", this method returns
        /// at its first check.
        /// </summary>
        private void TotalCalc_Ver3_Mast()
        {
            MsgRun_Last("실시간 점검중");

            string _sql = string.Empty;
            System.Data.DataTable dt = null;
            string _sBaseMonth = string.Empty;

            // 자동계산안함 기본 자동처리
            if (OptionGetValue("실시간이익계산1회성", "0") == "1")
                return;

            // SetTotalDate_Ver3 can itself set the switch when no transaction months exist, which
            // is why the switch is checked again right after it.
            SetTotalDate_Ver3();

            if (OptionGetValue("실시간이익계산1회성", "0") == "1")
                return;

            // Only months whose calcyn is still 0 are taken, oldest first, so each month is
            // calculated before the months after it.
            _sql = "SELECT a.basem FROM calcmonthlist_temp AS a WHERE a.calcyn = 0 ORDER BY a.basem ASC";
            dt = GVar.Db2.GetDataTable(_sql, true, true);
            // A failed query returns without setting the switch, so the next call tries again.
            if (dt == null)
            {
                return;
            }

            // With every month already marked, the switch is set and nothing is calculated.
            if (dt.Rows.Count == 0)
            {
                OptionSetValue("실시간이익계산1회성", "1");
                return;
            }

            // For each month, SetTotalCnt_Ver3 decides whether there is work and sets m_iTotalCnt
            // for the messages. The four calculations then run in a fixed order: general and set
            // FiFo, then general and set MoveAvg.
            for (int _i = 0; _i < dt.Rows.Count; _i++)
            {
                _sBaseMonth = dt.Rows[_i]["basem"].ToString();
                if (SetTotalCnt_Ver3(_sBaseMonth))
                {
                    GVar.logGlobal2.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + _sBaseMonth + "]의 대상 진행]");
                    MsgRun(m_iTotalCnt.ToString() + "건(" + _sBaseMonth + ")의 원가계산 진행중...");

                    TotalCalc_Ver3_General_FiFo(_sBaseMonth);
                    TotalCalc_Ver3_Set_FiFo(_sBaseMonth);
                    TotalCalc_Ver3_General_MoveAvg(_sBaseMonth);
                    TotalCalc_Ver3_Set_MoveAvg(_sBaseMonth);

                    GVar.logGlobal2.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + _sBaseMonth + "] 완료]");
                    MsgRun(m_iTotalCnt.ToString() + "건[" + _sBaseMonth + "]의 원가계산 완료");
                }

                // The month is marked done even when SetTotalCnt_Ver3 returned false, so it will
                // not be selected again.
                EndTotalMonth_Ver3(dt.Rows[_i]["basem"].ToString());
            }

            // Set only after the loop ends, so the switch stays off until every pending month has
            // gone through.
            OptionSetValue("실시간이익계산1회성", "1");
        }

        /// <summary>
        /// 실시간이익처리의 가장 기초년월을 가져와서 누적이익액 계산월 관리테이블에 입력시킨다
        /// </summary>
        private void SetTotalDate_Ver3()
        {
            string _sql = string.Empty;
            System.Data.DataTable dt = null;

            // The month list is seeded only while calcmonthlist_temp is empty; any existing row
            // skips seeding entirely.
            _sql = "SELECT COUNT(*) AS cnt FROM calcmonthlist_temp";
            dt = GVar.Db2.GetDataTable(_sql, true, true);
            if (dt == null)
            {
                return;
            }

            // COUNT(*) always returns one row, so reading row 0 is safe once the table itself is
            // not null.
            if (int.Parse(dt.Rows[0]["cnt"].ToString()) > 0)
                return;

            dt = null;

            _sql = "";
            _sql += "SELECT a.dealdate";
            _sql += " FROM (";
            // Each table contributes one row for each distinct prefix of the first seven
            // characters of dealdate.
            _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            _sql += " FROM sale_m AS a";
            _sql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            _sql += " FROM buy_m AS a";
            _sql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            _sql += " FROM stock_move AS a";
            _sql += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            _sql += " FROM stock_edit AS a";
            _sql += " GROUP BY SUBSTRING(a.dealdate,1,7)";
            if (Program.G_JEGO3YN && Program.G_bCalcMake)       // 제품별생산시에는 그냥 비치
            {
                _sql += " UNION ALL";
                _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
                _sql += " FROM makelist_m AS a";
                _sql += " GROUP BY SUBSTRING(a.dealdate, 1, 7)";
            }
            if (Program.G_WORIYN)                               // 원자재주문건 처리됨
            {
                _sql += " UNION ALL";
                _sql += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
                _sql += " FROM sale_ord_m AS a";
                _sql += " INNER JOIN makeord_wori_w AS d ON(a.midx = d.midx)";
                _sql += " GROUP BY SUBSTRING(a.dealdate, 1, 7)";
            }
            _sql += " ) AS a";
            // The outer GROUP BY merges prefixes that appear in several tables, so each month is
            // inserted once.
            _sql += " GROUP BY a.dealdate";
            _sql += " ORDER BY a.dealdate asc";   // 최초 매출건부터 조정
            dt = GVar.Db2.GetDataTable(_sql, true, true);
            if (dt == null)
            {
                return;
            }

            // With no transaction months at all, the switch is set so TotalCalc_Ver3_Mast stops
            // after this call.
            if (dt.Rows.Count == 0)
            {
                OptionSetValue("실시간이익계산1회성", "1");
            }
            else
            {
                for (int _i = 0; _i < dt.Rows.Count; _i++)
                {
                    // Inserts each month with only basem given, using backtick quoting whatever
                    // G_DBKIND is.
                    _sql = "INSERT INTO `calcmonthlist_temp` (`basem`) VALUES ('" + dt.Rows[_i]["dealdate"].ToString() + "')";
                    GVar.Db2.ExecuteNonQuerySilent(_sql);
                }
            }

            dt = null;
        }

        /// <summary>
        /// 누적이익액 계산처리한 월의 정보를 확정시킨다
        /// </summary>
        /// <param name="_sBaseMonth"></param>
        private void EndTotalMonth_Ver3(string _sBaseMonth)
        {
            string _sql = string.Empty;
            // Setting calcyn to 1 removes the month from the calcyn = 0 list that
            // TotalCalc_Ver3_Mast reads.
            _sql = "UPDATE calcmonthlist_temp SET calcyn = 1 WHERE basem = '" + _sBaseMonth + "'";
            GVar.Db2.ExecuteNonQuerySilent(_sql);
        }        

        #endregion
    }
}
