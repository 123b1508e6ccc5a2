/*
 * Builds and runs the SQL queries that feed a FIFO and moving-average cost calculation, and drives
 * the bulk recalculation month by month. The Ver2 query builders return DataTables for two things.
 * The first is inbound stock rows: opening stock, purchases, transfers, adjustments, assembly
 * output and returned sales, each tagged with a part number and sorted by product and store. The
 * second is outbound quantities summed per product and store. The return helpers look up the
 * latest earlier sale code for a returned sale. Every query string is put together by
 * concatenation and switches on Program.G_DBKIND between quoted MySQL date literals and
 * #-delimited literals with IIF for the other engine. TotalCalc_Ver3_Mast first fills
 * calcmonthlist_temp through SetTotalDate_Ver3, then walks the unfinished months oldest first,
 * marks each one done with EndTotalMonth_Ver3, and at the end sets a one-time option so later
 * calls return at once.
 */
using System;
using System.Data;

namespace CaldeRel
{
    internal partial class RepairAndProdCalc
    {
        # region 실시간 이동평균법으로 이익 계산 관련 Ver2 2014.05.22 : 재고 기초, 매입, 이동, 기타, 조립후 / 매출, 해체후 기준
        /// <summary>
        /// 이동평균법(선입선출법) 미계산 매입자료 데이터테이블 반환 - 조립후, 해체후 건 (성능개선안을 적용한 ver2)
        /// </summary>
        private DataTable GetInDataTable_Ver2(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;
            string sSQL = string.Empty;
            string sReplace = string.Empty;

            // 매입자료이다.
            //1.계산안하고 매입된 자료
            //2.계산안하고 이동된자료
            //3.계산안하고 기타입출고된 자료
            //==> 기초재고정보에 먼저 맞춰 넣는다.
            // part 반환데이터
            // 0 : 기초재고자료
            // 1 : 매입자료
            // 2 : 이동자료
            // 3 : 기타입출고자료
            // 4 : 조립후자료
            // 5 : 매출자료(반품시사용)                
            sSQL = "";
            // The columns come out in the order part, pcode, scode, qnt, price, price_novat,
            // dealdate, code. The ORDER BY at the end refers to scode by its position 3, so this
            // column order has to stay as it is.
            sSQL += " SELECT  m.part, m.pcode, m.scode, m.qnt, ";

            // 매출 및 반품시 단가 계산에 사용되는 부분
            // 0 : 기간내 최초 재고 단가(기초재고테이블임)
            // 1 : 매입오류 수정으로 인해 재고 이상 발생imte
            if (Program.G_StockMoveIntactly == 0)
            {
                if (Program.G_DBKIND == "MYSQL")
                {
                    // When G_StockMoveIntactly is 0, any row other than a purchase (part <> 1)
                    // that has a zero price takes the product's buyprice from the product_d join
                    // instead. Purchase rows keep their computed price even when it is zero.
                    // Example: a transfer row with price 0 and buyprice 1200 comes out with price
                    // 1200.
                    sSQL += " IF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price,";
                }
                else
                {
                    // The same condition is written with IIF for the non-MySQL engine. Both
                    // branches must stay logically identical, or the two databases will produce
                    // different prices.
                    sSQL += " IIF(m.part <> 1 AND m.price = 0, pd.buyprice, m.price) AS price,";
                }
            }
            else
            {
                // When the flag is non-zero, the stored price is used as it is, so a zero-priced
                // opening, transfer or assembly row stays at 0.
                sSQL += " m.price AS price,";
            }

            // 매출 및 반품시 단가 계산에 사용되는 부분
            if (Program.G_DBKIND == "MYSQL")
            {
                // The VAT-free price always gets the buyprice fallback, whatever
                // G_StockMoveIntactly is. So on a zero-priced row, price can be 0 while
                // price_novat is buyprice.
                sSQL += " IF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat,";
            }
            else
            {
                sSQL += " IIF(m.part <> 1 AND m.price_novat = 0, pd.buyprice, m.price_novat) AS price_novat,";
            }

            sSQL += " m.dealdate, m.code";
            sSQL += " FROM (";

            // 기초재고자료를 검색함
            sSQL += " SELECT 0 AS part, s.pcode, s.scode, s.qnt";
            sSQL += ", s.price";
            // For opening stock, the VAT-free unit price is the stored price minus its VAT part.
            // Example: price 1100 with vatprice 100 gives 1000.
            sSQL += ", (s.price - s.vatprice) AS price_novat";
            // Opening rows use the stock entry date as their dealdate and the constant code '0'.
            sSQL += ", s.indate AS dealdate, '0' AS code";
            sSQL += " FROM product_m AS p, invn_base AS s";
            sSQL += " WHERE p.code = s.pcode";

            // Only the single opening-stock month given by _sLastMon is read, compared as a quoted
            // literal against invn_base.yyyymm. The value must match that column exactly, or no
            // opening rows come back.
            sSQL += " AND s.yyyymm = '" + _sLastMon + "'";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            // _sWHERE is appended as raw text, so it must begin with an AND and use the alias s.
            // Later branches rewrite its column names by text replacement before appending it.
            sSQL += _sWHERE;
            // An _iBmanage of 2 appends the set filter, and any other value appends the product
            // filter. A branch gets one of the two, never both.
            if (_iBmanage == 2)
            {

                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";

            // 매입자료를 검색함
            sSQL += " SELECT 1 AS part, s.pcode, s.scode, s.qnt";
            // Purchase unit prices are derived by dividing line totals by quantity, and the qnt >
            // 0 condition below keeps that divisor positive. Example: total 11000, tax 1000 and
            // qnt 10 give price 1100 and price_novat 1000.
            sSQL += " , (s.total/s.qnt) AS price";
            sSQL += " , ((s.total-s.tax)/s.qnt) AS price_novat";
            sSQL += " , s.dealdate, s.code ";
            sSQL += " FROM buy AS s, product_m AS p ";
            sSQL += " WHERE s.pcode = p.code";

            // Only a lower bound on dealdate is applied, so every row from _sDataFrom onward is
            // returned. This method never reads _sDataTo.
            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            // Only positive purchase quantities count as inbound here. Negative purchase rows are
            // summed as outbound part 5 in the outbound queries.
            sSQL += " AND s.qnt > 0";
            sSQL += " AND s.gatype <> 2";          // 기간매입건이 아닌 자료만
            sSQL += " AND p.bmanage <> 2";         // 세트상품 제외
            sSQL += _sWHERE;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";

            // 이동자료를 검색함
            sSQL += " SELECT 2 AS part, s.pcode, s.scode_i AS scode, s.qnt, s.price_back as price, s.price_back_novat as price_novat, s.dealdate, s.code";
            // Transfers come in on the receiving store scode_i and are priced from the price_back
            // fields stored on the transfer row.
            sSQL += " FROM invn_move AS s, product_m AS p";
            sSQL += " WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            // Unlike purchases and adjustments, a transfer only needs a non-zero quantity, so
            // negative transfer rows pass through as inbound rows with negative qnt.
            sSQL += " AND s.qnt <> 0";
            sSQL += " AND p.bmanage <> 2";

            // The shared filter is retargeted by plain text substitution, so its ocode and scode
            // conditions apply to the receiving-side columns ocode_i and scode_i.
            sReplace = _sWHERE.Replace("s.ocode", "s.ocode_i");
            sReplace = sReplace.Replace("s.scode", "s.scode_i");
            sSQL += sReplace;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";

            // 기타입출고자료를 검색함
            sSQL += " SELECT 3 AS part, s.pcode, s.scode, s.qnt, s.price as price, s.price as price_novat, s.dealdate, s.code";
            // Adjustment rows use their single price for both price and price_novat. Only positive
            // adjustments are inbound here; negative ones are summed as outbound part 3 in the
            // outbound queries.
            sSQL += " FROM invn_edit AS s, product_m AS p";
            sSQL += " WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            sSQL += " AND s.qnt > 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += _sWHERE;
            if (_iBmanage == 2)
            {

                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";

            // 조립후 자료를 검색함
            if (Program.G_JEGOPROYN)
            {
                // 조립후상품의 원래 구성품을 불러옴
                sSQL += " SELECT 4 AS part, d.pcode, s.scode, d.qnt, d.price, d.price as price_novat, s.dealdate, s.code";
                // When G_JEGOPROYN is set, assembly gives two kinds of inbound part 4 rows. The
                // first is component lines from makelist_d whose header has makemode -1. The
                // second is finished products from makelist_m headers with makemode 1.
                sSQL += " FROM makelist_m AS s, makelist_d AS d";
                sSQL += " , product_m AS p WHERE d.pcode = p.code AND s.code = d.code";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
                }
                else
                {
                    sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
                }

                sSQL += " AND d.qnt <> 0";
                sSQL += " AND s.maketype <> 3";
                sSQL += " AND s.makemode = -1";
                // The filter is retargeted to the detail alias for qnt and pcode. s.scode still
                // points at the header, so store filtering uses makelist_m.scode.
                sReplace = _sWHERE.Replace("s.qnt", "d.qnt");
                sReplace = sReplace.Replace("s.pcode", "d.pcode");
                sSQL += sReplace;
                // _sWHERE_Prod is appended unchanged here, so any s.pcode it contains refers to
                // the header product rather than the component joined to product_m.
                sSQL += _sWHERE_Prod;

                sSQL += " UNION ALL ";

                // 조립후상품을 불러옴
                sSQL += " SELECT 4 AS part, s.pcode, s.scode, s.qnt, s.price, s.price as price_novat, s.dealdate, s.code";
                sSQL += " FROM makelist_m AS s, product_m AS p ";
                sSQL += " WHERE s.pcode = p.code";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
                }
                else
                {
                    sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
                }

                sSQL += " AND s.qnt <> 0";
                // Finished-product rows leave out maketype 1 and 3 headers, while the component
                // branch above leaves out only maketype 3.
                sSQL += " AND s.maketype <> 1";
                sSQL += " AND s.maketype <> 3";
                sSQL += " AND s.makemode = 1";
                sSQL += _sWHERE;
                sSQL += _sWHERE_Prod;

            }
            else
            {
                // Without G_JEGOPROYN, only finished-product headers are read and makemode is not
                // checked. Every header other than maketype 1 or 3 with a non-zero qnt counts as
                // inbound.
                sSQL += " SELECT 4 AS part, s.pcode, s.scode, s.qnt, s.price, s.price as price_novat, s.dealdate, s.code";
                sSQL += " FROM makelist_m AS s, product_m AS p ";
                sSQL += " WHERE s.pcode = p.code";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
                }
                else
                {
                    sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
                }

                sSQL += " AND s.qnt <> 0";
                sSQL += " AND s.maketype <> 1";
                sSQL += " AND s.maketype <> 3";
                sSQL += _sWHERE;
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";    // 거꾸로(반품)된 자료중에 해체후 건이 있는 것

            // Returned sales have negative qnt. Negating it turns them into positive inbound
            // quantities, so a return of -2 adds 2 units back.
            sSQL += " SELECT 5 AS part, s.pcode, s.scode, s.qnt*-1 AS qnt,";

            // 반품시 원산품단가, 원산품부가세단가
            sSQL += " s.cost_back/s.qnt AS price,";
            // The unit cost of a returned sale is the cost_back total recorded on the sale divided
            // by the sale's own signed qnt, both with and without VAT.
            sSQL += " s.cost_back_novat/s.qnt AS price_novat,";
            sSQL += " s.dealdate, s.code";
            sSQL += " FROM sale AS s, product_m AS p ";
            sSQL += " WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += " AND s.gatype <> 2";          // 기간매출건이 아닌 자료만
            sSQL += _sWHERE;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " UNION ALL ";    // 거꾸로(반품)된 자료중에 세트상품 건이 있는 것 : 구성품으로 현황을 보여줌
            // Returned set sales are expanded into component rows through prodset, where pscode is
            // the component. The quantity is the component count per set times the returned set
            // qnt, negated. Example: 3 units per set with a return of -2 gives 6. Prices are left
            // at 0, so the outer IF or IIF replaces them with buyprice.
            sSQL += " SELECT 5 AS part, t.pscode AS pcode, s.scode, (t.qnt * s.qnt)*-1 AS qnt,";
            sSQL += " 0 AS price, 0 AS price_novat, s.dealdate, s.code";
            sSQL += " FROM (sale AS s";
            // 세트상품만 추출
            sSQL += " INNER JOIN product_m AS p ON (s.pcode = p.code and p.bmanage = 2))";
            sSQL += " INNER JOIN prodset as t ON s.pcode = t.pcode";
            sSQL += " WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate  >= '" + _sDataFrom + "'";
            }
            else
            {
                sSQL += " AND s.dealdate  >= #" + _sDataFrom + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND s.gatype <> 2";          // 기간매출건이 아닌 자료만
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " ) AS m";
            // The inner join with product_d for _iOcode supplies buyprice for the zero-price
            // fallback. It also drops every row, from any part, whose pcode has no product_d entry
            // for that ocode. For expanded set returns, that pcode is the component.
            sSQL += " INNER JOIN product_d AS pd ON (m.pcode = pd.pcode AND pd.ocode = " + _iOcode.ToString() + ")";
            // Sorting by product, store (column 3), date, part and code gives one chronological
            // stream per product and store. On a shared date, opening stock (part 0) comes first
            // and returned sales (part 5) come last.
            sSQL += " ORDER BY m.pcode, 3, m.dealdate, 1, m.code";

            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);   // 추출
            }
            catch (Exception ex)
            {
                // A failed query is written to the global log under this label and reported to the
                // caller as null.
                GVar.logGlobal.WriteLineExceptionError("[선입선출 기간내 매입자료]", ex.ToString());
                return null;
            }

            // An empty result is returned as an empty table here. This differs from the outbound
            // queries, which return null for no rows.
            return dt;
        }

        /// <summary>
        /// 이동평균법(선입선출법) 이월출고 자료(실사이후출고량) DataTable 반환 - 조립후, 해체후 건 (성능개선안을 적용한 ver2)
        /// </summary>
        private DataTable GetOutBeforeDataTable_Ver2(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;
            string sSQL = string.Empty;
            string sReplace = string.Empty;

            //여기서 추출되는 수량은 기초재고 이후의 출고분에 해당되는 수량이다.
            //기초재고테이블에 입력된 수량은 반품건까지 포함시킨 수량이므로 당월 출고 수량에서 뺄수 있다.
            //출고되는 경우는
            //1.매출
            //2.이동
            //3.기타입출고
            //==> 정상조건일 때 이상태로 처리한다.

            // part 반환데이터
            // 1 : 매출자료
            // 2 : 이동자료
            // 3 : 기타입출고자료
            // 4 : 조립후자료
            // 5 : 매입자료(반품시 사용)
            sSQL = "";
            // Each union branch sums outbound quantity per product and store over the inclusive
            // range _sDataFrom to _sDataTo. The source type is put in the unnamed first column.
            // Sales, adjustments and purchase returns come out positive; transfer and assembly
            // sums keep whatever sign their rows give.
            sSQL += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt FROM sale";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt > 0";
            sSQL += " AND s.gatype <> 2";          // 기간매출건 제외
            sSQL += " AND p.bmanage <> 2";         // 세트상품 제외
            sSQL += _sWHERE;
            // The sale branch always uses the product filter, whatever _iBmanage is, unlike the
            // transfer and adjustment branches below.
            sSQL += _sWHERE_Prod;
            sSQL += " GROUP BY s.pcode, s.scode";
            sSQL += " UNION ALL ";
            // Transfers are counted against the sending store scode_o; the receiving side appears
            // as inbound part 2.
            sSQL += "SELECT 2, s.pcode, s.scode_o AS scode, SUM(s.qnt) AS sumqnt FROM invn_move";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt <> 0";
            sSQL += " AND p.bmanage <> 2";   // 세트상품 제외

            sReplace = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sReplace = sReplace.Replace("s.scode", "s.scode_o");
            // Here the filter is retargeted to the sending-side columns ocode_o and scode_o.
            sSQL += sReplace;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " GROUP BY s.pcode, s.scode_o";
            sSQL += " UNION ALL ";
            // Negative adjustments are outbound, and multiplying their sum by -1 turns it
            // positive. Example: rows of -3 and -2 give 5.
            sSQL += "SELECT 3, s.pcode, s.scode, SUM(s.qnt)*-1 AS sumqnt FROM invn_edit";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += _sWHERE;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " GROUP BY s.pcode, s.scode";
            sSQL += " UNION ALL ";
            sSQL += " SELECT 4, d.pcode";

            if (Program.G_JEGOPROYN)
            {
                sSQL += ", d.scode";
                // With G_JEGOPROYN, each detail quantity is multiplied by its header's makemode,
                // so lines under makemode 1 and -1 net out per component and detail store.
                // Example: 4 under makemode 1 and 3 under makemode -1 give 1. Without it, detail
                // quantities are summed plainly under the header store.
                sSQL += ", SUM(d.qnt*s.makemode) AS sumqnt";
            }
            else
            {
                sSQL += ", s.scode";
                sSQL += ", SUM(d.qnt) AS sumqnt";
            }

            sSQL += " FROM makelist_m AS s, makelist_d AS d";
            // In this query product_m is joined on the header pcode. In the inbound assembly
            // branch it is joined on the component.
            sSQL += " , product_m AS p WHERE s.pcode = p.code AND s.code = d.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND d.qnt <> 0";
            // Only maketype 2 headers are left out here, so maketype 3 assembly is counted as
            // outbound even though the inbound query leaves it out.
            sSQL += " AND s.maketype <> 2";
            sReplace = _sWHERE.Replace("s.qnt", "d.qnt");
            sReplace = sReplace.Replace("s.pcode", "d.pcode");
            sSQL += sReplace;
            // The G_JEGOPROYN setting picks the product filter or the set filter, and either one
            // is retargeted to the detail pcode.
            if (Program.G_JEGOPROYN)
            {
                sSQL += _sWHERE_Prod.Replace("s.pcode", "d.pcode");
            }
            else
            {
                sSQL += _sWHERE_Set.Replace("s.pcode", "d.pcode");
            }

            if (Program.G_JEGOPROYN)
            {
                sSQL += " GROUP BY d.pcode, d.scode";
            }
            else
            {
                sSQL += " GROUP BY d.pcode, s.scode";
            }

            sSQL += " UNION ALL ";
            // Purchase returns are negative buy rows; their sum is flipped positive and counted as
            // outbound part 5.
            sSQL += " SELECT 5, s.pcode, s.scode, SUM(s.qnt) * -1 AS sumqnt FROM buy";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += " AND s.gatype <> 2";     // 기간매입건 제외
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " GROUP BY s.pcode, s.scode";

            // 세트 조건이 있을 때만 세트 매출건을 포함함
            if (_sWHERE_Set != "")
            {
                // Set sales are added only when a set filter is passed in. They are summed under
                // the set's own pcode with source 1, like ordinary sales. No bmanage condition is
                // applied, so the set filter alone decides which products are included.
                sSQL += " UNION ALL ";    // 세트가 포함된 건
                sSQL += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt";
                sSQL += " FROM (sale AS s";
                // 세트상품만 추출하기..
                sSQL += " INNER JOIN product_m AS p on (s.pcode = p.code))";

                if (Program.G_DBKIND == "MYSQL")
                {
                    sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
                }
                else
                {
                    sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
                }

                sSQL += " AND s.qnt > 0";
                sSQL += " AND s.gatype <> 2";          // 기간매출건 제외
                sSQL += _sWHERE;
                sSQL += _sWHERE_Set;
                sSQL += " GROUP BY s.pcode, s.scode ";
            }

            // The result is sorted by product, then store, then source type. The first column has
            // no name, so it and scode are referred to by position.
            sSQL += " ORDER BY pcode, 3, 1";

            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);   // 추출
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 이월출고자료]", ex.ToString());
                return null;
            }

            // An empty result becomes null as well, so callers handle "no outbound rows" and
            // "query failed" along the same path.
            if (dt == null)
            {
                return null;
            }

            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return dt;
        }

        /// <summary>
        /// Returns the same columns and sort as GetOutBeforeDataTable_Ver2, but assembly counts
        /// only maketype 3 headers. It also expands set sales, set transfers and set adjustments
        /// into their prodset components. The remaining branches (sales, transfers, adjustments and
        /// purchase returns of ordinary products) are built as in the plain version.
        /// </summary>
        private DataTable GetOutBeforeDataTable_Ver2_cosmic(string _sDataFrom, string _sDataTo, string _sLastMon, int _iOcode, string _sWHERE, string _sWHERE_Prod, string _sWHERE_Set, int _iBmanage)
        {
            DataTable dt = null;
            string sSQL = string.Empty;
            string sReplace = string.Empty;

            //여기서 추출되는 수량은 기초재고 이후의 출고분에 해당되는 수량이다.
            //기초재고테이블에 입력된 수량은 반품건까지 포함시킨 수량이므로 당월 출고 수량에서 뺄수 있다.
            //출고되는 경우는
            //1.매출
            //2.이동
            //3.기타입출고
            //==> 정상조건일 때 이상태로 처리한다.

            // part 반환데이터
            // 1 : 매출자료
            // 2 : 이동자료
            // 3 : 기타입출고자료
            // 4 : 조립후자료
            // 5 : 매입자료(반품시 사용)
            sSQL = "";
            sSQL += "SELECT 1, s.pcode, s.scode, SUM(s.qnt) AS sumqnt FROM sale";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt > 0";
            sSQL += " AND s.gatype <> 2";          // 기간매출건 제외
            sSQL += " AND p.bmanage <> 2";         // 세트상품 제외
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " GROUP BY s.pcode, s.scode";
            sSQL += " UNION ALL ";
            sSQL += "SELECT 2, s.pcode, s.scode_o AS scode, SUM(s.qnt) AS sumqnt FROM invn_move";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt <> 0";
            sSQL += " AND p.bmanage <> 2";   // 세트상품 제외

            sReplace = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sReplace = sReplace.Replace("s.scode", "s.scode_o");
            sSQL += sReplace;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " GROUP BY s.pcode, s.scode_o";
            sSQL += " UNION ALL ";
            sSQL += "SELECT 3, s.pcode, s.scode, SUM(s.qnt)*-1 AS sumqnt FROM invn_edit";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += _sWHERE;
            if (_iBmanage == 2)
            {
                // 세트상품만 적용시킴
                sSQL += _sWHERE_Set;
            }
            else
            {
                // 세트 이외의 제품에 적용시킴
                sSQL += _sWHERE_Prod;
            }

            sSQL += " GROUP BY s.pcode, s.scode";
            sSQL += " UNION ALL ";
            sSQL += " SELECT 4, d.pcode";

            if (Program.G_JEGOPROYN)
            {
                sSQL += ", d.scode";
                sSQL += ", SUM(d.qnt*s.makemode) AS sumqnt";
            }
            else
            {
                sSQL += ", s.scode";
                sSQL += ", SUM(d.qnt) AS sumqnt";
            }

            sSQL += " FROM makelist_m AS s, makelist_d AS d";
            sSQL += " , product_m AS p WHERE s.pcode = p.code AND s.code = d.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND d.qnt <> 0";
            // COSMIC ONLY 때문에 코스메틱용 해체건은 제거 시켜버림
            sSQL += " AND s.maketype = 3";
            sReplace = _sWHERE.Replace("s.qnt", "d.qnt");
            sReplace = sReplace.Replace("s.pcode", "d.pcode");
            sSQL += sReplace;
            // The product filter is applied here whatever G_JEGOPROYN is; only the column choice
            // and grouping still depend on that flag.
            sSQL += _sWHERE_Prod.Replace("s.pcode", "d.pcode");

            if (Program.G_JEGOPROYN)
            {
                sSQL += " GROUP BY d.pcode, d.scode";
            }
            else
            {
                sSQL += " GROUP BY d.pcode, s.scode";
            }

            sSQL += " UNION ALL ";
            sSQL += " SELECT 5, s.pcode, s.scode, SUM(s.qnt) * -1 AS sumqnt FROM buy";
            sSQL += " AS s, product_m AS p WHERE s.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " AND s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " AND s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += " AND p.bmanage <> 2";    // 세트상품 제외
            sSQL += " AND s.gatype <> 2";     // 기간매입건 제외
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod;
            sSQL += " GROUP BY s.pcode, s.scode";
            sSQL += " UNION ALL ";
            // Set sales are expanded into components by multiplying each prodset quantity by the
            // sale qnt and summing per component and store. Because qnt <> 0 is used, returns net
            // against sales. Example: 2 units per set with sales of 3 and -1 sets give 4.
            sSQL += "SELECT 1, t.pscode AS pcode, s.scode, SUM(t.qnt * s.qnt) AS sumqnt";
            sSQL += " FROM ((sale AS s";
            // 세트상품은 COSMIC ONLY에서 출고용 만들어짐. - 기간매출건은 제외
            sSQL += " INNER JOIN product_m AS p on s.pcode = p.code)";
            sSQL += " INNER JOIN prodset AS t ON s.pcode = t.pcode)";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt <> 0";
            sSQL += " AND s.gatype <> 2";          // 기간매출건 제외
            sSQL += _sWHERE;
            // The product filter is retargeted to the set's pcode in prodset, so it selects sets
            // rather than components.
            sSQL += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            sSQL += " GROUP BY t.pscode, s.scode ";
            sSQL += " UNION ALL ";
            sSQL += "SELECT 2, t.pscode AS pcode, s.scode_o AS scode,";

            if (Program.G_DBKIND == "MYSQL")
            {
                // SUM over only NULL values yields NULL. The wrapper reports 0 in that case so the
                // caller always gets a number.
                sSQL += " ifnull(SUM(t.qnt * s.qnt), 0) as sumqnt ";
            }
            else
            {
                // The other engine has no ifnull, so IIF(ISNULL(...)) repeats the aggregate
                // expression to get the same 0 default.
                sSQL += " IIF(ISNULL(SUM(t.qnt * s.qnt)), 0, SUM(t.qnt * s.qnt)) as sumqnt";
            }

            sSQL += " FROM (invn_move AS s";
            sSQL += " INNER JOIN product_m AS p ON s.pcode = p.code) ";
            sSQL += " INNER JOIN prodset AS t on s.pcode = t.pcode";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt <> 0";

            // Set transfers are expanded the same way and counted against the sending store
            // scode_o, with the filter retargeted to the sending-side columns.
            sReplace = _sWHERE.Replace("s.ocode", "s.ocode_o");
            sReplace = sReplace.Replace("s.scode", "s.scode_o");
            sSQL += sReplace;
            sSQL += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            sSQL += " GROUP BY t.pscode, s.scode_o";
            sSQL += " UNION ALL ";
            sSQL += "SELECT 3, t.pscode AS pcode, s.scode,";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(SUM(t.qnt * s.qnt) * -1, 0) as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(SUM(t.qnt * s.qnt) * -1), 0, SUM(t.qnt * s.qnt) * -1) as sumqnt";
            }

            sSQL += " FROM (invn_edit AS s";
            sSQL += " INNER JOIN prodset AS t on s.pcode = t.pcode)";
            // In this branch, adjustments join prodset first and then product_m on the set pcode.
            // Only negative set adjustments are taken, and they are flipped positive.
            sSQL += " INNER JOIN product_m AS p ON t.pcode = p.code";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            sSQL += " AND s.qnt < 0";
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            sSQL += " GROUP BY t.pscode, s.scode";
            sSQL += " UNION ALL ";
            sSQL += "SELECT 4, d.pcode, s.scode,";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " ifnull(SUM(d.qnt) * -1, 0) as sumqnt ";
            }
            else
            {
                sSQL += " IIF(ISNULL(SUM(d.qnt) * -1), 0, SUM(d.qnt) * -1) as sumqnt";
            }

            sSQL += " FROM ((makelist_m AS s";
            sSQL += " INNER JOIN makelist_d AS d ON s.code=d.code)";
            sSQL += " INNER JOIN product_m AS p ON s.pcode=p.code)";
            // Assembly detail lines whose pcode appears as a component in prodset are summed and
            // negated per component and header store. A line joins once for each matching prodset
            // row.
            sSQL += " INNER JOIN prodset AS t ON d.pcode = t.pscode";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += " WHERE s.dealdate BETWEEN '" + _sDataFrom + "' AND '" + _sDataTo + "'";
            }
            else
            {
                sSQL += " WHERE s.dealdate BETWEEN #" + _sDataFrom + "# AND #" + _sDataTo + "#";
            }

            // Only maketype 3 headers feed this branch, which matches the maketype 3 assembly
            // branch above.
            sSQL += " AND s.maketype=3";
            sSQL += _sWHERE;
            sSQL += _sWHERE_Prod.Replace("s.pcode", "t.pcode");
            sSQL += " GROUP BY d.pcode, s.scode";

            // The union keeps the same ordering as the plain outbound query: product, store, then
            // source type.
            sSQL += " ORDER BY pcode, 3, 1";

            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);   // 추출
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 이월출고자료]", ex.ToString());
                return null;
            }

            if (dt == null)
            {
                return null;
            }

            if (dt.Rows.Count == 0)
            {
                return null;
            }
            return dt;
        }



        /// <summary>
        /// 이동평균법(선입선출법) 관련 전용 함수.
        /// 마지막 기초재고 월을 "yyyy-MM" 형태의 문자열로 반환함.
        /// </summary>
        private string GetLastBeginMonth_Ver2(DateTime _dtDate)
        {
            string sLastBeginMon = string.Empty;
            // The date is reduced to a yyyyMM integer and compared numerically with
            // cust_base.yyyymm, which gives the latest month at or before the given date.
            int iInputMon = int.Parse(_dtDate.ToString("yyyyMM"));
            string sSQL = string.Format("SELECT MAX(yyyymm) FROM cust_base WHERE yyyymm <= {0}", iInputMon);
            sLastBeginMon = GVar.Db.ExecuteScalar(sSQL, true);
            // An empty or "0" result means there is no such month and becomes the placeholder
            // "0000-00". Otherwise a dash is inserted after the four-digit year.
            if (sLastBeginMon == string.Empty || sLastBeginMon == "0") { sLastBeginMon = "0000-00"; }
            else sLastBeginMon = sLastBeginMon.Insert(4, "-");
            return sLastBeginMon;
        }

        /// <summary>
        /// 이동평균법(선입선출법) 반품검색관련 sale 가장 최근 code를 가져오는 함수 모음 : 매입자료검색으로 인해 발생되는 부하경감 목적 (성능개선안을 적용한 ver2)
        /// </summary>
        private DataTable GetReturnDataTable_Ver2(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            DataTable dt = null;
            string sSQL = string.Empty;

            sSQL = string.Empty;
            // Finds the largest sale code for the same ocode, store, product and customer among
            // positive sales dated strictly before the return's date.
            sSQL = "select MAX(code) AS code from sale";
            sSQL += " where ocode = " + _iOcode.ToString();
            sSQL += "  and scode = " + _scode.ToString();
            sSQL += "  and pcode = '" + EscapeSqlText(_pcode) + "'";
            sSQL += "  and ccode = '" + EscapeSqlText(_ccode) + "'";

            if (Program.G_DBKIND == "MYSQL")
            {
                // The date and text values go through EscapeSqlText so that quote characters
                // cannot end the literal early.
                sSQL += "  and dealdate < '" + EscapeSqlText(_dealdate) + "'";
            }
            else
            {
                sSQL += "  and dealdate < #" + _dealdate + "#";
            }

            sSQL += "  and qnt > 0";
            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);   // 추출
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 반품자료검색]", ex.ToString());
                return null;
            }

            // MAX over no matching rows still returns one row whose value is NULL: no origin.
            if (dt == null)
            {
                return null;
            }

            // A NULL MAX, or no row at all, is reported as null, which the caller can read as "no
            // earlier sale".
            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
            {
                return null;
            }
            return dt;
        }

        /// <summary>
        /// Same lookup as GetReturnDataTable_Ver2, but limited to sales on the return's own date
        /// whose code sorts below _skey, so it finds an earlier sale from that same day.
        /// </summary>
        private DataTable GetReturnDataTable_Ver2_Today(int _scode, string _pcode, string _ccode, string _dealdate, int _iOcode, string _skey)
        {
            DataTable dt = null;
            string sSQL = string.Empty;

            sSQL = string.Empty;
            sSQL = "select MAX(code) AS code from sale";
            sSQL += " where ocode = " + _iOcode.ToString();
            sSQL += "  and scode = " + _scode.ToString();
            sSQL += "  and pcode = '" + EscapeSqlText(_pcode) + "'";
            sSQL += "  and ccode = '" + EscapeSqlText(_ccode) + "'";

            if (Program.G_DBKIND == "MYSQL")
            {
                sSQL += "  and dealdate = '" + EscapeSqlText(_dealdate) + "'";
            }
            else
            {
                sSQL += "  and dealdate = #" + _dealdate + "#";
            }

            // code is compared with the quoted _skey, so "below" follows the database's ordering
            // of that column's values.
            sSQL += "  and code < '" + EscapeSqlText(_skey) + "'";
            sSQL += "  and qnt > 0";
            try
            {
                dt = GVar.Db.GetDataTable(sSQL, true, true);   // 추출
            }
            catch (Exception ex)
            {
                GVar.logGlobal.WriteLineExceptionError("[선입선출 반품자료검색]", ex.ToString());
                return null;
            }

            if (dt == null)
            {
                return null;
            }

            // As in the earlier-date lookup, a NULL MAX row or no row at all becomes null.
            if (dt.Rows.Count == 0 || dt.Rows[0]["code"] == DBNull.Value)
            {
                return null;
            }
            return dt;
        }
        #endregion

        /// <summary>
        /// 문자열 값을 SQL 리터럴 안에 안전하게 넣을 수 있도록 변환
        /// </summary>
        private static string EscapeSqlText(string _sValue)
        {
            // A null input gives an empty string instead of throwing.
            if (_sValue == null) { return string.Empty; }
            string sValue = _sValue;
            if (Program.G_DBKIND == "MYSQL")
            {
                // MySQL treats a backslash inside a quoted literal as an escape character, so
                // backslashes are doubled before the quotes are handled.
                sValue = sValue.Replace("\\", "\\\\");
            }
            // Single quotes are doubled for every engine. Example: it's becomes it''s.
            return sValue.Replace("'", "''");
        }

        /// <summary>
        /// 반환된 byte[]의 내용을 String 형태로 반환
        /// </summary>
        private string ReturnBufferValue(byte[] _Byte)
        {
            byte[] bBuffer = _Byte;

            // The whole array is decoded as UTF-8. Encoding.UTF8 replaces invalid byte sequences
            // with the replacement character instead of throwing.
            string sDecodedString = System.Text.Encoding.UTF8.GetString(bBuffer, 0, bBuffer.Length);

            // Clearing the local copy drops only this method's reference; the caller's array is
            // not changed.
            bBuffer = null;
            return sDecodedString;
        }


        #region RealTime 원가계산 처리부 버전3 2014/04/09

        /// <summary>
        /// 2014/04/10 - 기본적으로 선입선출법에 의해서 이익이 계산되는 버전
        /// 지속적으로 계산하지 않았을 때 계산되는 기간에 대해서 계산함 버전3 2014/11/13
        /// </summary>
        private void TotalCalc_Ver3_Mast()
        {
            MsgRun_Last("실시간 점검중");

            string sSQL = string.Empty;
            DataTable dt = null;
            string sDate = string.Empty;

            // The option flag makes the whole pass run once: when it is "1", this method returns
            // before doing any work.
            if (OptionGetValue("실시간이익계산1회성", "0") == "1") { return; }

            SetTotalDate_Ver3();     // 재계산 기간 확인

            // The flag is checked again because SetTotalDate_Ver3 sets it when no month has any
            // transactions.
            if (OptionGetValue("실시간이익계산1회성", "0") == "1") { return; }

            // Months still at calcyn = 0 are processed oldest first, so a run that stopped partway
            // resumes at the first unfinished month.
            sSQL = "SELECT a.basem FROM calcmonthlist_temp AS a WHERE a.calcyn = 0 ORDER BY a.basem ASC";
            dt = GVar.Db.GetDataTable(sSQL, true, true);

            // A failed read returns without setting the flag, so the next call tries again.
            if (dt == null)
            {
                return;
            }

            if (dt.Rows.Count == 0)
            {
                // With no pending months left, the flag is set so later calls skip everything.
                OptionSetValue("실시간이익계산1회성", "1");
                return;
            }

            // 대량이익계산 실행 : 해당 월
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sDate = dt.Rows[i]["basem"].ToString();
                if (SetTotalCnt_Ver3(sDate))
                {
                    // m_iTotalCnt is read right after SetTotalCnt_Ver3 for the log and status
                    // text. The four calculations then run in fixed order: general FIFO, set FIFO,
                    // general moving average, set moving average.
                    GVar.logGlobal.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + sDate + "]의 대상 진행]");
                    MsgRun(m_iTotalCnt.ToString() + "건(" + sDate + ")의 원가계산 진행중...");
                    //대량이익계산 부분
                    //버전3 2014/11/13
                    TotalCalc_Ver3_General_FiFo(sDate);
                    TotalCalc_Ver3_Set_FiFo(sDate);
                    TotalCalc_Ver3_General_MoveAvg(sDate);
                    TotalCalc_Ver3_Set_MoveAvg(sDate);
                    GVar.logGlobal.WriteLineConsole("[원가계산 " + m_iTotalCnt.ToString() + "건[" + sDate + "] 완료]");
                    MsgRun(m_iTotalCnt.ToString() + "건[" + sDate + "]의 원가계산 완료");
                }
                // The month is marked done even when SetTotalCnt_Ver3 returned false, so months
                // with nothing to calculate are not visited again.
                EndTotalMonth_Ver3(dt.Rows[i]["basem"].ToString());
            }
            // The flag is set only after every listed month has been marked, and from then on
            // TotalCalc_Ver3_Mast returns at its first check.
            OptionSetValue("실시간이익계산1회성", "1");
        }

        /// <summary>
        /// 이익계산에 적용시키기 위한 기간을 맞춤
        /// </summary>
        private void SetTotalDate_Ver3()        // 재계산 날짜를 확인한다.
        {
            // 2014/09/02 실시간 대량 이익계산에 대한 기간은 매출, 매입, 이동, 기타입출고로 한정함.
            // 조립후, 해체후는 계산되지 않은 기간에 대해서는 건건 단위로 계산함.
            string sSQL = string.Empty;
            DataTable dt = null;

            // The list is filled only once. If calcmonthlist_temp already has any row, the
            // existing progress is kept and nothing is added.
            sSQL = "SELECT COUNT(*) AS cnt FROM calcmonthlist_temp";
            dt = GVar.Db.GetDataTable(sSQL, true, true);
            if (dt == null) { return; }
            if (int.Parse(dt.Rows[0]["cnt"].ToString()) > 0) { return; }
            dt = null;

            sSQL = "";
            sSQL += "SELECT a.dealdate";
            sSQL += " FROM (";
            // Each source gives one row per distinct value of the first seven characters of
            // dealdate, which for yyyy-MM-dd text is the month. The outer GROUP BY then merges the
            // same month across sources.
            sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSQL += " FROM sale_m AS a";
            sSQL += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSQL += " FROM buy_m AS a";
            sSQL += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSQL += " FROM stock_move AS a";
            sSQL += " GROUP BY SUBSTRING(a.dealdate,1,7) UNION ALL";
            sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
            sSQL += " FROM stock_edit AS a";
            sSQL += " GROUP BY SUBSTRING(a.dealdate,1,7)";
            // Months from makelist_m are added only when both G_JEGO3YN and G_bCalcMake are set.
            if (Program.G_JEGO3YN && Program.G_bCalcMake)
            {
                sSQL += " UNION ALL";
                sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
                sSQL += " FROM makelist_m AS a";
                sSQL += " GROUP BY SUBSTRING(a.dealdate, 1, 7)";
            }
            if (Program.G_WORIYN)
            {
                // 2015/04/21 합포장시 출고처리 부분
                sSQL += " UNION ALL";
                sSQL += " SELECT SUBSTRING(a.dealdate,1,7) AS dealdate";
                sSQL += " FROM sale_ord_m AS a";
                // Only sale orders linked to makeord_wori_w through midx add their months.
                sSQL += " INNER JOIN makeord_wori_w AS d ON(a.midx = d.midx)";
                sSQL += " GROUP BY SUBSTRING(a.dealdate, 1, 7)";
            }
            sSQL += " ) AS a";
            sSQL += " GROUP BY a.dealdate";
            sSQL += " ORDER BY a.dealdate asc";
            dt = GVar.Db.GetDataTable(sSQL, true, true);

            if (dt == null)
            {
                return;
            }
            if (dt.Rows.Count == 0)
            {
                // No month was found in any source, so the flag is set and TotalCalc_Ver3_Mast
                // returns at its second check.
                OptionSetValue("실시간이익계산1회성", "1");
            }
            else
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Only basem is written, so TotalCalc_Ver3_Mast picks up the new row only if
                    // its calcyn reads 0, which depends on the column's default.
                    sSQL = "INSERT INTO `calcmonthlist_temp` (`basem`) VALUES ('" + dt.Rows[i]["dealdate"].ToString() + "')";
                    GVar.Db.ExecuteNonQuerySilent(sSQL);
                }
            }
            dt = null;
        }

        /// <summary>
        /// 계산시 선택된 달에 대한 계산 완료 처리
        /// </summary>
        private void EndTotalMonth_Ver3(string _sBaseMonth)        // 계산한 기간을 완료처리해준.
        {
            string sSQL = string.Empty;
            // Matching is by exact basem text, so the value passed in should be the one read from
            // calcmonthlist_temp, as TotalCalc_Ver3_Mast does.
            sSQL = "UPDATE calcmonthlist_temp SET calcyn = 1 WHERE basem = '" + EscapeSqlText(_sBaseMonth) + "'";
            GVar.Db.ExecuteNonQuerySilent(sSQL);
        }
        #endregion
    }
}
