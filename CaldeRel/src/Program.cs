/*
 * Starts the application from command-line arguments and keeps the settings that the rest of the
 * program reads as static fields. Main parses the product code and server address, and
 * SetVariableInit turns the code into a database kind and stock flags. For MySQL, Main also reads
 * the account and database name before the main form runs. The three OpenMainDb methods build
 * separate connections from those same fields, and each logs failures to its own log file. The
 * Check methods read the options table through the first connection to set feature flags, so they,
 * RepairListBeingYn and DBSessionR1 need GVar.Db opened first.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MjLib;
using MjLib.DB;

namespace CaldeRel
{
    class Program
    {

        #region -> 전역변수
        /// <summary> ADO.NET -> 변경하기 전버전 </summary>
        public static string G_DBKIND = string.Empty;
        /// <summary> ADO.NET -> 변경하기 전버전 </summary>
        public static string G_DBIP = string.Empty;
        /// <summary> ADO.NET -> 변경하기 전버전 </summary>
        public static string G_DBNAME = string.Empty;
        /// <summary> ADO.NET -> 변경하기 전버전 </summary>
        public static string G_USERID = string.Empty;
        public static string G_USERID_REAL = string.Empty;
        /// <summary> ADO.NET -> 변경하기 전버전 </summary>
        public static int G_BRAMEZA4JS_CON = 0;
        public static string G_PRONAME = string.Empty;
        /// <summary>
        /// Set by SetVariableInit from the product code; it is true only for codes 30 and 31.
        /// </summary>
        public static bool G_JEGOPROYN = false;
        /// <summary>
        /// Set by SetVariableInit; it is true only for codes 3 and 12.
        /// </summary>
        public static bool G_JEGOYN = false;
        public static string G_sDateForm = string.Empty;
        public static string G_sLastMon = string.Empty;
        public static int G_Count = 0;

        //무브인토틀리
        public static int G_StockMoveIntactly = 0;

        //재고마감버전 3 체크
        public static bool G_JEGO3YN = false;

        //자동원가계산
        public static bool G_bCalcMake = true;

        //주문개발 애드온
        public static bool G_WORIYN = false;

        /// <summary>
        /// Stays true until CheckMoveAvg reads its option; any nonzero integer keeps it true and
        /// zero makes it false.
        /// </summary>
        public static bool g_bNoMoveAvgYn = true;

        public static bool g_bCostBuypriceYn = false;
        /// <summary>
        /// Holds every argument wrapped in double quotes and joined by spaces, so 53 and host
        /// become "53" "host".
        /// </summary>
        public static string G_FirstArg = string.Empty;
        #endregion

        /// <summary>
        /// Product code from the first argument; SetVariableInit maps it to the database kind and
        /// flags, and any code it does not list ends startup.
        /// </summary>
        public static int G_APP_CODE = 0;

        /// <summary>
        /// Sets G_JEGO3YN from the options table. The first option is compared with one fixed code,
        /// and the second option is compared with another code only when the first option's row is
        /// missing. A first option with any other value leaves both flags unchanged, and a null
        /// table ends the method at once.
        /// </summary>
        public static void CheckJego3Yn()
        {
            string sQry = string.Empty;
            System.Data.DataTable dt = null;

            sQry = "SELECT optvalue FROM options AS a WHERE a.optname = 'addon_제조관리옵션'";
            dt = GVar.Db.GetDataTable(sQry);
            if (dt == null) return;

            if (dt.Rows.Count == 0)
            {
                //해외버전 조회
                sQry = "SELECT optvalue FROM options AS a WHERE a.optname = 'addon_생산관리(대일CST)'";
                dt = GVar.Db.GetDataTable(sQry);
                if (dt == null || dt.Rows.Count == 0) return;

                // A match in this fallback branch also sets G_bCalcMake back to true, even if it
                // had been cleared earlier.
                if (dt.Rows[0]["optvalue"].ToString() == "200622")
                {
                    G_JEGO3YN = true;
                    G_bCalcMake = true;
                    dt = null;
                    return;
                }
            }
            else
            {
                if (dt.Rows[0]["optvalue"].ToString() == "200611")
                {
                    G_JEGO3YN = true;

                    // In the primary branch, cost recalculation is turned off only when this
                    // further option is exactly "1". A missing row or any other value leaves
                    // G_bCalcMake as it was.
                    sQry = "SELECT optvalue FROM options AS a WHERE a.optname = '제조원가재계산여부'";
                    System.Data.DataTable dt1 = GVar.Db.GetDataTable(sQry);
                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        if (dt1.Rows[0]["optvalue"].ToString() == "1")
                        {
                            G_bCalcMake = false;
                        }
                    }

                    dt = null;
                    return;
                }
            }
        }

        /// <summary>
        /// ExecuteScalar returns the option as text. A missing or empty value keeps the default;
        /// otherwise the text is parsed as an integer and nonzero means true, so "0" gives false
        /// and "2" gives true. Text that is not an integer makes Convert.ToInt32 throw.
        /// </summary>
        public static void CheckMoveAvg()
        {
            string sValue = GVar.Db.ExecuteScalar("SELECT optvalue FROM options WHERE optname = '자동원가계산_이동평균사용'");

            if (string.IsNullOrEmpty(sValue)) return;
            g_bNoMoveAvgYn = Convert.ToBoolean(Convert.ToInt32(sValue));
        }

        /// <summary>
        /// Only sets G_WORIYN to true, when the option equals its fixed code. Nothing here sets it
        /// back to false, so a missing row or another value leaves the earlier state.
        /// </summary>
        public static void CheckAddonWori()
        {
            string sQry = string.Empty;
            System.Data.DataTable dt = null;

            sQry = "SELECT optvalue FROM options AS a WHERE a.optname = 'addon_belrodor(주문개발)'";
            dt = GVar.Db.GetDataTable(sQry);
            if (dt == null) return;

            if (dt.Rows.Count == 0)
            {
                dt = null;
                return;
            }
            else
            {
                if (dt.Rows[0]["optvalue"].ToString() == "223009")
                {
                    G_WORIYN = true;

                    dt = null;
                    return;
                }
            }
        }

        public static void CheckCostBuypriceYn()
        {
            string sValue = GVar.Db.ExecuteScalar("SELECT optvalue FROM options WHERE optname = '입고단가0원기본매입가로선입선출계산'");

            if (string.IsNullOrEmpty(sValue)) return;
            // Convert.ToBoolean on a string accepts only "True" or "False" in any letter case and
            // throws FormatException for text such as "1", unlike the integer route used in
            // CheckMoveAvg.
            g_bCostBuypriceYn = Convert.ToBoolean(sValue);

        }

        /// <summary>
        /// G_APP_CODE에 따라 전역변수 셋팅
        /// ## 회사정보 (폼코드 UI.제품코드 체크) ##
        /// </summary>
        private static void SetVariableInit()
        {
            // Each listed code sets the database kind to MDB or MYSQL, plus both stock flags and
            // the product name.
            switch (Program.G_APP_CODE)
            {
                case 1:     //천년경영2 , (시스템버전 B111,2009)
                    G_DBKIND = "MDB";
                    G_JEGOPROYN = false;
                    G_JEGOYN = false;
                    G_PRONAME = "천년경영2";
                    break;
                case 3:     //제조경영2  (시스템버전 B131,2011)
                    G_DBKIND = "MDB";
                    G_JEGOPROYN = false;
                    G_JEGOYN = true;
                    G_PRONAME = "제조경영2";
                    break;
                case 11:    //천년경영CS  (시스템버전 B112,2024)
                    G_DBKIND = "MYSQL";
                    G_JEGOPROYN = false;
                    G_JEGOYN = false;
                    G_PRONAME = "천년경영CS";
                    break;
                case 12:    //제조경영CS  (시스템버전 B132,2024)
                    G_DBKIND = "MYSQL";
                    G_JEGOPROYN = false;
                    G_JEGOYN = true;
                    G_PRONAME = "제조경영CS";
                    break;
                case 30:    //제조경영Pro -> 프로기본프로젝트 (시스템버전 B141,2012)
                    G_DBKIND = "MDB";
                    G_JEGOPROYN = true;
                    G_JEGOYN = false;
                    G_PRONAME = "제조경영Pro";
                    break;
                case 31:    //제조경영ProCS  -> 프로기본프로젝트  (시스템버전 B142,2024)
                    G_DBKIND = "MYSQL";
                    G_JEGOPROYN = true;
                    G_JEGOYN = false;
                    G_PRONAME = "제조경영ProCS";
                    break;
                case 52:    //천년경영3  (시스템버전 B151,2013)
                    G_DBKIND = "MDB";
                    G_JEGOPROYN = false;
                    G_JEGOYN = false;
                    G_PRONAME = "천년경영3";
                    break;
                case 53:    //천년경영3CS  (시스템버전 B152,2024)
                    G_DBKIND = "MYSQL";
                    G_JEGOPROYN = false;
                    G_JEGOYN = false;
                    G_PRONAME = "천년경영3CS";
                    break;
                default:
                    // An unlisted code only marks the kind as NONE, which makes Main return before
                    // any form is shown; the other fields keep their previous values.
                    G_DBKIND = "NONE";

                    return;
            }
        }

        //DB 연결 
        public static bool OpenMainDb()
        {
            string sPass = string.Empty;
            string sMsg = string.Empty;

            GVar.DbKind = G_DBKIND;
            // Only the exact text MDB selects the file-database driver; any other kind takes the
            // MySQL branch.
            if (GVar.DbKind == "MDB")
            {
                GVar.Db = new DbMDB();

                sPass = "<ENCRYPTED_MDB_PASSWORD>";

                // The stored password is decrypted with the shared key just before opening, and
                // the clear text lives only in this local variable.
                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                if (!GVar.Db.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass))
                {
                    sMsg = "경로 : " + G_DBIP;
                    // logGlobal must already be assigned, because it is a static field with no
                    // initializer. On failure the method returns false and GVar.Db still holds the
                    // unopened object.
                    GVar.logGlobal.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }
            else
            {
                GVar.Db = new DbMySQL();
                sPass = "<ENCRYPTED_MYSQL_PASSWORD>";

                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                // The extra connection-string options allow session user variables, select UTF-8
                // and let commands run up to 3600 seconds before timing out.
                if (!GVar.Db.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass, true, ";allow user variables=true;CharSet=utf8;default command timeout=3600;"))
                {
                    sMsg = "경로 : " + G_DBIP + " ,DB명 : " + G_DBNAME;
                    GVar.logGlobal.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }

            return true;
        }

        //DB 연결 
        public static bool OpenMainDb2()
        {
            string sPass = string.Empty;
            string sMsg = string.Empty;

            GVar.DbKind = G_DBKIND;
            if (GVar.DbKind == "MDB")
            {
                // Follows the same steps as OpenMainDb, but stores the connection in GVar.Db2 and
                // logs failures to logGlobal2, so the two connections are independent objects.
                GVar.Db2 = new DbMDB();

                sPass = "<ENCRYPTED_MDB_PASSWORD>";

                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                if (!GVar.Db2.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass))
                {
                    sMsg = "경로 : " + G_DBIP;
                    GVar.logGlobal2.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }
            else
            {
                GVar.Db2 = new DbMySQL();
                sPass = "<ENCRYPTED_MYSQL_PASSWORD>";

                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                if (!GVar.Db2.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass, true, ";allow user variables=true;CharSet=utf8;default command timeout=3600;"))
                {
                    sMsg = "경로 : " + G_DBIP + " ,DB명 : " + G_DBNAME;
                    GVar.logGlobal2.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }

            return true;
        }
        
        //DB 연결 
        public static bool OpenMainDb3()
        {
            string sPass = string.Empty;
            string sMsg = string.Empty;

            GVar.DbKind = G_DBKIND;
            if (GVar.DbKind == "MDB")
            {
                GVar.Db3 = new DbMDB();

                sPass = "<ENCRYPTED_MDB_PASSWORD>";

                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                if (!GVar.Db3.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass))
                {
                    sMsg = "경로 : " + G_DBIP;
                    GVar.logGlobal3.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }
            else
            {
                GVar.Db3 = new DbMySQL();
                // Only this third MySQL connection is set to not reuse connections, and the
                // setting is applied before OpenDB; the MDB branch does not set it.
                GVar.Db3.SetConnectionStrategy(Database.ConnectionStrategy.NotReuse);
                sPass = "<ENCRYPTED_MYSQL_PASSWORD>";

                sPass = Crypto.DecryptAES128(sPass, GVar.CRYPT_KEY);

                if (!GVar.Db3.OpenDB(G_DBIP, G_DBNAME, G_USERID, sPass, true, ";allow user variables=true;CharSet=utf8;default command timeout=3600;"))
                {
                    sMsg = "경로 : " + G_DBIP + " ,DB명 : " + G_DBNAME;
                    GVar.logGlobal3.WriteLineExceptionError("[DB연결실패]", sMsg);
                    return false;
                }
            }

            return true;
        }
       
        public static void CloseMainDb()
        {
            // Closes only the first connection and throws NullReferenceException if GVar.Db was
            // never assigned by OpenMainDb.
            GVar.Db.CloseDB();
        }

        public static void CloseMainDb_Total()
        {
            // The first connection is closed without a null check, so OpenMainDb must have run;
            // the other two are closed only if they were created.
            GVar.Db.CloseDB();
            if (GVar.Db2 != null)
                GVar.Db2.CloseDB();
            if (GVar.Db3 != null)
                GVar.Db3.CloseDB();
        }

        //재고마감전표 처리목록확인
        public static bool RepairListBeingYn()
        {
            // True when a table named repairlist exists in the first database.
            return GVar.Db.IsExistTable("repairlist");
        }

        public static void DBSessionR1()
        {
            // Skipped for MDB. For other kinds, a constant SELECT from DUAL goes through the
            // silent executor on the first connection and touches no table.
            if (G_DBKIND == "MDB")
                return;

            string sQry = string.Empty;

            sQry = "SELECT '1' FROM DUAL";

            GVar.Db.ExecuteNonQuerySilent(sQry);
        }

        public static void DBSessionR2()
        {
            // Same as DBSessionR1 but on the second connection, so OpenMainDb2 must have run.
            if (G_DBKIND == "MDB")
                return;

            string sQry = string.Empty;

            sQry = "SELECT '1' FROM DUAL";

            GVar.Db2.ExecuteNonQuerySilent(sQry);
        }

        public static void DBSessionR3()
        {
            // Same as DBSessionR1 but on the third connection, so OpenMainDb3 must have run.
            if (G_DBKIND == "MDB")
                return;

            string sQry = string.Empty;

            sQry = "SELECT '1' FROM DUAL";

            GVar.Db3.ExecuteNonQuerySilent(sQry);
        }

        /// <summary>
        /// 메인실행부분
        /// </summary>
        /// <param name="args">실행시 전달되는 인자</param>
        static void Main(string[] args)
        {
            if(args.Length > 0)
            {
                G_FirstArg = string.Join(" ", args.Select(a => "\"" + a + "\""));
                // The first argument must be an integer product code and the second the server
                // address; int.Parse throws on non-numeric text.
                G_APP_CODE = int.Parse(args[0]);           //프로그램 일련번호
                G_DBIP = args[1];                          //접속DB IP

                SetVariableInit();

                // An unknown product code exits here without showing any window.
                if (G_DBKIND == "NONE")
                    return;

                if (G_DBKIND == "MYSQL")
                {
                    // MySQL needs at least four arguments, and with fewer Main returns without
                    // running the form. For MDB, the account and database name stay empty.
                    if(args.Length > 3)
                    {
                        // The connection account is the given name plus the _hid suffix, so acme
                        // becomes acme_hid, while G_USERID_REAL keeps the name as given.
                        G_USERID = args[2] + "_hid";         //접속DB계정
                        G_DBNAME = args[3];              //접속DB명

                        G_USERID_REAL = args[2];       //접속DB계정
                    }
                    else
                        return;
                }

            }
            else
            {

                //개발자 테스트 모드
                G_DBKIND = "MYSQL";
                // With no arguments, fixed test settings are used and SetVariableInit is not
                // called. The product name and stock flags therefore keep their defaults even
                // though code 53 is set.
                G_DBIP = "203.0.113.10";                        //서버 세팅창 DB서버IP
                G_DBNAME = "j3_sampletest";                          //서버 세팅창 DB서버명
                G_USERID = "sampletest_hid";                        //서버 세팅창 DB서버명
                G_APP_CODE = 53;

            }

            // Runs the main form's message loop on this thread, so Main returns only after the
            // form closes.
            Application.Run(new MainFrom());
        }
    }
}
