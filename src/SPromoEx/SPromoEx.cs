/*
 * Decides which sales-promotion rules apply to a sale and then runs them against the sale lines.
 * Rules live in SQL tables keyed by SPromoID. GetSPromoExList narrows them in a SQL Server global
 * temporary table by status, date, weekday, time, membership, customer and goods. Each rule type
 * is a plug-in class that LoadSPromoEx loads and keeps in a process-wide cache. ExecSPromoEx takes
 * the resulting list, reading its SPromoID and SPromoTypeID columns, and for each rule flags
 * condition and content lines through PrepareExecSPromoEx, hands a DataSet with Detail and
 * TokenCoil to the plug-in, and then recalculates prices and the total discount. Most helpers that
 * take a DataAccess leave the caller's connection open when the caller already set
 * ManualConnection, so ## tables created on that session stay usable between statements.
 */
using System;
using System.Collections.Generic;
using Torvoza.Core;
using System.Reflection;
using System.IO;
using System.Data;
using Dorvitec.DB;
using System.Text;

namespace Dorvitec.Business.SPromoEx
{
    /// <summary>
    /// 使用多条规则的保存类
    /// </summary>
    public class SPromoEx
    {
        /// <summary>
        /// 客户在规则中属性的名称<see cref="AllCustomerPropName"/>
        /// </summary>
        public const string AllCustomerPropName = "AllCustomer";

        /// <summary>
        /// 条件商品在规则中属性的名称<see cref="AllConditionGoodsPropName"/>
        /// </summary>
        public const string AllConditionGoodsPropName = "AllConditionGoods";

        /// <summary>
        /// 内容商品在规则中属性的名称<see cref="AllContentGoodsPropName"/>
        /// </summary>
        public const string AllContentGoodsPropName = "AllContentGoods";

        public const string GoodsConditionGroupTypeProperName = "GoodsConditionGroupType";
        public const string GoodsContentGroupTypeProperName = "GoodsContentGroupType";
        public const string SpDateTypeProperName = "SpDateType";
        /// <summary>
        /// The flag properties OnlyVip, VipNotDiscount, SuitType and ReturnTicketType count as set
        /// only when their Value is the text '1', because the Check and Get readers compare against
        /// that literal. LoopCalculate is different: IsLoopCalculate converts its Value to a bool
        /// instead of comparing it.
        /// </summary>
        public const string OnlyVipPropName = "OnlyVip";
        public const string VipNotDiscountPropName = "VipNotDiscount";
        public const string LoopCalculatePropName = "LoopCalculate";
        public const string SuitTypePropName = "SuitType";
        public const string ReturnTicketTypePropName = "ReturnTicketType";
        /// <summary>
        /// These are the table aliases the generated filters point at. Clauses built below refer to
        /// [ct].[Field] and [g].[Field], so any query that runs them has to name the Customer table
        /// ct and the Goods table g, as every query in this class does.
        /// </summary>
        public const string CustomerAlias = "ct";
        public const string GoodsAlias = "g";
        /// <summary>
        /// This is read by CheckDpPriceType, which treats the PriceType property as set when at
        /// least one row for the rule has Value '1'.
        /// </summary>
        public const string DpPriceTypePropName = "PriceType";
        /// <summary>
        /// The cache of loaded rule implementations, keyed by rule type ID. LoadSPromoEx fills it
        /// and it is shared by every caller in the process. LoadSPromoEx also uses this dictionary
        /// as its lock object, so other code that writes to it needs the same lock to avoid
        /// concurrent writes.
        /// </summary>
        static public Dictionary<int, ISPromoEx> DictSPromoEx = new Dictionary<int, ISPromoEx>();

        /// <summary>
        /// 按规则类型载入<see cref="ISPromoEx"/>
        /// </summary>
        /// <param name="id">规则ID：1实售2满减3阶梯满减4返券5返积分6换购7阶梯换购8N元购9第N件附励10第N元附励11每满N元附励达N件附励12N元任选13N件M折14N件减N元15积分兑换商品16会员N折购17满N元送礼品或积分18第二件特价</param>
        /// <returns></returns>
        public static ISPromoEx LoadSPromoEx(int id)
        {
            // Rule implementations are cached per type ID for the life of the process. A failed
            // load is not cached and is tried again on the next call. The lock keeps concurrent
            // callers from writing the shared cache at the same time.
            lock (DictSPromoEx)
            {
                if (DictSPromoEx.ContainsKey(id)) return DictSPromoEx[id];
                // The class name and the assembly file name must be identical, for example
                // Dorvitec.Business.SPromoEx3 in bin\Dorvitec.Business.SPromoEx3.dll.
                string className = string.Format("Dorvitec.Business.SPromoEx{0}", id);
                string assemblyPath = className + ".dll";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                assemblyPath = baseDir + @"\bin\" + assemblyPath;
                if (!File.Exists(assemblyPath)) return null;
                // LoadFrom loads the DLL into the current AppDomain, and an assembly stays loaded
                // for the life of the process. Once a type is cached, replacing its file on disk
                // does not change the implementation that is in use.
                Assembly assembly = System.Reflection.Assembly.LoadFrom(assemblyPath);
                // CreateInstance returns null when the assembly has no type with that full name,
                // and the next line turns that into a null result that is not cached. A type that
                // exists but does not implement ISPromoEx makes the cast throw instead.
                ISPromoEx ret = (ISPromoEx)assembly.CreateInstance(className);
                if (ret == null) return null;
                DictSPromoEx[id] = ret;
                return ret;
            }
        }

        /// <summary>
        /// 获取客户所有当前可用的活动<see cref="DataTable"/>
        /// </summary>
        /// <param name="date">活动有效日期</param>
        /// <param name="customerID">客户编号</param>
        /// <param name="vip">是否是会员</param>
        /// <returns>返回<see cref="DataTable"/>-包含属性：SpromoID规则ID，Manual_ID规则编号，SPromoTypeID规则类型，SPromoType规则类型名称，Description说明，Remark备注</returns>
        public static DataTable GetSPromoExList(DateTime date, string customerID, DataTable dtDetail, string vip)
        {
            // Both flag columns are added to the caller's table so that the temporary copy made
            // further down has them for PrepareExecSPromoEx_New to update. The finally block
            // removes them again. Columns.Add throws if a column of the same name already exists,
            // so dtDetail must come in without them.
            dtDetail.Columns.Add("_IsCondition", typeof(int));
            dtDetail.Columns.Add("_IsContent", typeof(int));
            DataAccess da = new DataAccess();
            try
            {
                // Keeps the calendar day of the date argument and puts the current clock time on
                // it. With a clock of 14:35:20 the result is the given day at 14:35:20. The day
                // part feeds the effective-date, year, month, day and weekday filters; only the
                // HH:mm time filter reads the clock part.
                DateTime now = DateTime.Now;
                date = date.Date;
                date = date.AddHours(now.Hour);
                date = date.AddMinutes(now.Minute);
                date = date.AddSeconds(now.Second);
                // Manual mode stays on for the whole run and is cleared only in finally. The ##
                // tables created below are global temporary tables tied to the session that made
                // them, so every later statement has to run on this same open connection.
                da.ManualConnection = true;
                // '##' gives a global temporary table. The GUID in 'N' form, 32 hex digits without
                // dashes, keeps table names from separate calls and processes apart.
                string tmp = "##" + Guid.NewGuid().ToString("N");
                StringBuilder sbSQL = new StringBuilder();
                // The candidate query has two halves. Rules with SpDateType '1' must be posted,
                // not cancelled, and inside their TakeEffectDate/LapseDate range. Rules with
                // SpDateType '2' skip that range and are filtered by the year, month and day
                // tables further down. A rule with no SpDateType property, or any other value,
                // falls in neither half and is never listed. Both halves leave out type 18 and
                // rules whose IsUnitPriceType is '1'. The constant SpDateType column records which
                // half each row came from.
                sbSQL.AppendFormat("SELECT * INTO [{0}] FROM (", tmp);
                sbSQL.AppendLine("SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 1 SpDateType");
                sbSQL.AppendLine();
                sbSQL.AppendLine("FROM SPromoEx A");
                sbSQL.AppendLine("INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID");
                sbSQL.AppendLine("INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'");
                sbSQL.AppendLine("WHERE A.Cancel=0 AND A.Posted=1");
                sbSQL.AppendLine("AND A.TakeEffectDate<=@Date AND A.LapseDate>@Date");
                sbSQL.AppendLine("AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')");
                sbSQL.AppendLine("AND A.SPromoTypeID<>18");
                sbSQL.AppendLine("UNION ALL");
                sbSQL.AppendLine("SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 2 SpDateType");
                sbSQL.AppendLine();
                sbSQL.AppendLine("FROM SPromoEx A");
                sbSQL.AppendLine("INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID");
                sbSQL.AppendLine("INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'");
                sbSQL.AppendLine("WHERE A.Cancel=0 AND A.Posted=1");
                sbSQL.AppendLine("AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')");
                sbSQL.AppendLine("AND A.SPromoTypeID<>18");
                sbSQL.Append(") Z");
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Date", DataAccess.DataType.DateTime);
                // @Date gets the day at midnight, so the range test reads TakeEffectDate <= day <
                // LapseDate. If LapseDate is stored as midnight of some day, the rule already
                // fails on that day.
                spars[0].Value = date.Date;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);
                sbSQL.Length = 0;
                // The clustered index on SPromoID supports the correlated EXISTS lookups that the
                // DELETE statements below run once per candidate row.
                sbSQL.AppendFormat("CREATE CLUSTERED INDEX [K_SPromoID] ON [{0}]([SPromoID] ASC) ON [PRIMARY]", tmp);
                da.ExecuteNonQuery(sbSQL.ToString());
                //去掉换购---------------------------------------------
                sbSQL.Length = 0;
                // Rule type 17 is taken out after the candidate copy is made, so this list never
                // offers that type even when its dates and flags qualify.
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE SPromoTypeID=17");
                da.ExecuteNonQuery(sbSQL.ToString());

                // A null or empty vip means the sale has no member, so every rule whose OnlyVip is
                // '1' is dropped. Any non-empty vip string keeps them.
                if (string.IsNullOrEmpty(vip))    //非会员，过滤掉会员优惠
                {
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExProp B");
                    sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND Name='OnlyVip' AND Value='1')");
                    da.ExecuteNonQuery(sbSQL.ToString());
                }

                //过滤不符合时间的活动-----------------------------------------------------------------
                //如果SpDateType为2按年月日算，1按时间算
                //年活动-------------------------------------------------------------------------------
                sbSQL.Length = 0;
                // Taken together, the year, month and day deletes keep a SpDateType 2 rule only if
                // SPromoExYear, SPromoExMonth and SPromoExDay each hold a row for the sale's
                // value. A rule without rows in any one of these tables is removed. SpDateType 1
                // rows are not touched by these three statements.
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Year]=@Year)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Year", DataAccess.DataType.Int);
                spars[0].Value = date.Year;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);
                //月---------------------------------------------------------------------------------------
                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Month]=@Month)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Month", DataAccess.DataType.Int);
                spars[0].Value = date.Month;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);
                //日 -----------------------------------------------------------------------------------------
                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Day]=@Day)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Day", DataAccess.DataType.Int);
                spars[0].Value = date.Day;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);
                //周----------------------------------------------------------------------------------------------
                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                // Weekday and time rows are optional limits that apply to every rule, whatever its
                // SpDateType. A rule with no SPromoExWeek rows stays. A rule that has such rows
                // stays only if one of them equals the sale's weekday number.
                sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=A.SPromoID)");
                sbSQL.AppendLine(" AND NOT EXISTS(SELECT * FROM SPromoExWeek B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Week]=@Week)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Week", DataAccess.DataType.Int);
                // Week numbers run from Monday 1 to Sunday 7, unlike DayOfWeek, where Sunday is 0.
                // The switch covers all seven days, so the starting 0 is always replaced; a Sunday
                // sale sends 7.
                spars[0].Value = 0;
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        spars[0].Value = 1;
                        break;
                    case DayOfWeek.Tuesday:
                        spars[0].Value = 2;
                        break;
                    case DayOfWeek.Wednesday:
                        spars[0].Value = 3;
                        break;
                    case DayOfWeek.Thursday:
                        spars[0].Value = 4;
                        break;
                    case DayOfWeek.Friday:
                        spars[0].Value = 5;
                        break;
                    case DayOfWeek.Saturday:
                        spars[0].Value = 6;
                        break;
                    case DayOfWeek.Sunday:
                        spars[0].Value = 7;
                        break;
                }
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);
                //时间---------------------------------------------------------------------------------------
                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                // The time test compares text. '09:00' <= '14:35' <= '18:00' holds, with both ends
                // inclusive, only because HH:mm is zero-padded 24-hour text, so stored StartTime
                // and EndTime must use the same form. A window stored as '22:00' to '02:00'
                // matches no time under this test.
                sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=A.SPromoID)");
                sbSQL.AppendLine(" AND NOT EXISTS(SELECT * FROM SPromoExTime B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND B.StartTime<=@Time AND B.EndTime>=@Time)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Time", DataAccess.DataType.String);
                spars[0].Value = date.ToString("HH:mm");
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                //检查活动类型
                DataTable dt = da.ExecuteQueryDataTable(string.Format("SELECT * FROM [{0}]", tmp));
                // DataTableToSqlTmpTable copies the caller's rows, including the two flag columns
                // added above, into a temporary table on the same open connection and returns its
                // name. The goods checks and PrepareExecSPromoEx_New all read this one copy.
                string tmpDetail = da.DataTableToSqlTmpTable(string.Empty, dtDetail);
                sbSQL.Length = 0;
                // GoodsID is joined to Goods.Goods_No in every goods check, and lSale is filtered
                // on '销售' when lines are flagged, which is why these two columns are indexed.
                sbSQL.AppendFormat("CREATE CLUSTERED INDEX [K_GoodsID] ON [{0}]([GoodsID] ASC)", tmpDetail);
                da.ExecuteNonQuery(sbSQL.ToString());
                sbSQL.Length = 0;
                sbSQL.AppendFormat("CREATE INDEX [K_lSale] ON [{0}]([lSale] ASC)", tmpDetail);
                da.ExecuteNonQuery(sbSQL.ToString());
                // Walks the candidates from last to first and marks failures with Delete. Deleted
                // rows stay in the table until AcceptChanges at the end, so the rows not yet
                // visited keep their indexes.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow dr1 = dt.Rows[i];
                    string spromoID = ConvertService.ConvertToString(dr1["SPromoID"]);
                    int spTypeID = ConvertService.ConvertToInt(dr1["SPromoTypeID"]);
                    // SPromoExWhere caches the filter text built for each rule. On the first run
                    // for a rule, the text is built from the customer and goods tables and saved.
                    // Once a row exists, its stored text is used as is and is not rebuilt here.
                    // Because the text looks values up by SPromoID, GroupID and FieldName when it
                    // runs, edited values take effect at once. A newly added group or field shows
                    // only after the row is rewritten through SetWhere.
                    DataTable wheres = GetWhere(spromoID);
                    string customerWhere, goodsConditionWhere, goodsContentWhere;
                    if (wheres.Rows.Count == 0)
                    {
                        customerWhere = GetCustomerWhere(spromoID);
                        goodsConditionWhere = GetGoodsConditionWhere(spromoID);
                        goodsContentWhere = GetGoodsContentWhere(spromoID);
                        SetWhere(spromoID, customerWhere, goodsConditionWhere, goodsContentWhere);
                    }
                    else
                    {
                        // Only the first SPromoExWhere row is read. SetWhere updates an existing
                        // row instead of adding a second one.
                        DataRow whereDr = wheres.Rows[0];
                        customerWhere = ConvertService.ConvertToString(whereDr["CustomerWhere"]);
                        goodsConditionWhere = ConvertService.ConvertToString(whereDr["GoodsConditionWhere"]);
                        goodsContentWhere = ConvertService.ConvertToString(whereDr["GoodsContentWhere"]);
                    }
                    //客户
                    if (!CheckCustomer(da, spromoID, customerID, customerWhere))
                    {
                        // Rules are tested in a fixed order: customer, condition goods, content
                        // goods, then the plug-in's own check. The first failure deletes the rule
                        // and skips the rest. An empty customer filter means all customers and
                        // always passes.
                        dr1.Delete();
                        continue;
                    }
                    //条件商品               
                    if (!CheckConditionGoods(da, spromoID, tmpDetail, goodsConditionWhere))
                    {
                        // Condition goods are matched against every line in the temporary detail,
                        // whatever its lSale. An empty filter means all goods and passes.
                        dr1.Delete();
                        continue;
                    }
                    //内容商品
                    if (!CheckContentGoods(da, spromoID, tmpDetail, goodsContentWhere))
                    {
                        // Content goods use the same line set and the same empty-means-all rule as
                        // condition goods, but take their filter from the content tables.
                        dr1.Delete();
                        continue;
                    }

                    // The rule's type ID picks the plug-in. When the DLL or class cannot be found,
                    // the else branch removes the rule rather than listing it without the
                    // plug-in's check.
                    ISPromoEx instance = SPromoEx.LoadSPromoEx(spTypeID);
                    if (instance != null)
                    {
                        // PrepareExecSPromoEx_New clears and re-sets _IsCondition and _IsContent
                        // on the shared temporary detail for this rule only, then returns the rows
                        // as a new DataTable. Each rule's CheckSPromoEx therefore sees flags for
                        // itself, and the next rule overwrites them.
                        DataTable dtDetailPre = PrepareExecSPromoEx_New(da, spromoID, tmpDetail, vip);
                        if (!instance.CheckSPromoEx(spromoID, dtDetailPre, vip))
                        {
                            dr1.Delete();
                            continue;
                        }
                    }
                    else
                    {
                        dr1.Delete();
                    }
                }
                // The helper SpDateType column is removed so the caller sees only the columns
                // listed in the summary. AcceptChanges then drops the rows marked with Delete.
                dt.Columns.Remove(SpDateTypeProperName);
                dt.AcceptChanges();
                return dt;
            }
            catch
            {
                throw;
            }
            finally
            {
                // These statements run even when a check throws, so the caller's table always gets
                // back its original columns. The shared connection is closed and manual mode
                // cleared last.
                if (dtDetail.Columns.Contains("_IsCondition")) dtDetail.Columns.Remove("_IsCondition");
                if (dtDetail.Columns.Contains("_IsContent")) dtDetail.Columns.Remove("_IsContent");
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 是否会员活动
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckOnlyVip(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = OnlyVipPropName;
            spars[2] = dataAccess.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Returns true only when exactly one SPromoExProp row for the rule has Name OnlyVip
            // and Value '1'. No such row gives false, and so do two duplicate rows.
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) == 1) return true;
            else return false;
        }

        /// <summary>
        /// 是否会员活动
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckOnlyVip(string spromoID)
        {
            DataAccess da = new DataAccess();
            // This overload and the other string-only overloads below each create a new DataAccess
            // and pass it to the overload that takes one; they set no connection mode themselves.
            return CheckOnlyVip(da, spromoID);
        }

        /// <summary>
        /// 根据属性：SuitType 判断换购类型
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/></returns>
        public static bool CheckSuitType(DataAccess dataAccess, string spromoID)
        {
            // Any count of one or more counts as set, so unlike the exact-one checks, a duplicated
            // SuitType row still gives true.
            return GetSuitType(dataAccess, spromoID) >= 1;            
        }

        /// <summary>
        /// 根据属性：SuitType 判断换购类型
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="int"/></returns>
        public static int GetSuitType(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = SuitTypePropName;
            spars[2] = dataAccess.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Despite the int return type, this is the number of SuitType rows whose Value is '1',
            // not the stored value. A rule whose SuitType is '2' gives 0, and a single '1' row
            // gives 1.
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs));
        }

        /// <summary>
        /// 根据属性：SuitType 判断换购类型
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/></returns>
        public static bool CheckSuitType(string spromoID)
        {
            DataAccess da = new DataAccess();
            return CheckSuitType(da, spromoID);
        }

        /// <summary>
        /// 根据属性：SuitType 判断换购类型
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="int"/></returns>
        public static int GetSuitType(string spromoID)
        {
            DataAccess da = new DataAccess();
            return GetSuitType(da,spromoID);
        }

        /// <summary>
        /// 是否退货换购
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckReturnTicketType(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = ReturnTicketTypePropName;
            spars[2] = dataAccess.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Returns true only when exactly one ReturnTicketType row has Value '1'. Zero rows, or
            // more than one, give false.
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) == 1) return true;
            else return false;
        }

        /// <summary>
        /// 是否退货换购
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckReturnTicketType(string spromoID)
        {
            DataAccess da = new DataAccess();
            return CheckReturnTicketType(da,spromoID);
        }

        /// <summary>
        /// 会员不打折属性
        /// </summary>
        /// <param name="dataAccess"></param>
        /// <param name="spromoID"></param>
        /// <returns></returns>
        public static bool CheckVipNotDiscount(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = VipNotDiscountPropName;
            spars[2] = dataAccess.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Returns true only when exactly one VipNotDiscount row has Value '1'. ExecSPromoEx
            // uses this to decide whether sale lines are reset to full retail price before any
            // rule runs.
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) == 1) return true;
            else return false;
        }

        /// <summary>
        /// 会员不打折属性
        /// </summary>
        /// <param name="spromoID"></param>
        /// <returns></returns>
        public static bool CheckVipNotDiscount(string spromoID)
        {
            DataAccess da = new DataAccess();
            return CheckVipNotDiscount(da, spromoID);
        }

        /// <summary>
        /// 会员不参与积分
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckVipNotIntegral(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            // The property name is written out here instead of coming from a constant like the
            // other flags, so it must match the stored Name text exactly. The same exact-one count
            // rule applies.
            spars[1].Value = "VipNotIntegral";
            spars[2] = dataAccess.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) == 1) return true;
            else return false;
        }

        /// <summary>
        /// 会员不参与积分
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:是，false:否</returns>
        public static bool CheckVipNotIntegral(string spromoID)
        {
            DataAccess da = new DataAccess();
            return CheckVipNotIntegral(da, spromoID);
        }

        /// <summary>
        /// 客户是否符合规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="customerID">客户编号</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckCustomer(DataAccess dataAccess, string spromoID, string customerID)
        {
            // Saves the caller's connection mode. If the caller already had ManualConnection on,
            // this method leaves the connection open on return. Otherwise it turns manual mode on
            // for its own temporary tables and closes the connection in finally. The other helpers
            // that take a DataAccess and create temporary tables follow the same save-and-restore
            // pattern.
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;
                bool ret = false;
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmps = new List<string>();
                // With no SPromoExCustomer rows for the rule, every customer qualifies and the
                // method returns true without creating any temporary table.
                ret = ExistsAllCustomer(dataAccess, spromoID);
                if (!ret)
                {
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    // The rule's customer rows are copied into a global temporary table, so the
                    // group and field queries below scan only this rule's rows.
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExCustomer", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    StringBuilder sbGroupCus = new StringBuilder();
                    // Builds one clause per group. Inside a group, each distinct FieldName adds an
                    // AND EXISTS test that the customer's column of that name equals one of the
                    // group's values for it; groups are then joined with OR. Example: group 1 with
                    // Area values A and B and Level value 3 matches a customer whose Area is A or
                    // B and whose Level is 3. Group 2 is a separate alternative.
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            // Each field's values go into their own temporary table. Its name is
                            // added to tmps so it is dropped with the others at the end.
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            // The column name comes from the stored FieldName and is placed in
                            // brackets after the ct alias, so it has to be an existing Customer
                            // column.
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                                tmpField, SPromoEx.CustomerAlias, field);
                            sbSQL.AppendLine();
                        }                        
                        if (sbItem.Length >= 1)
                        {
                            // Remove(0,3) cuts the 'AND' before the first test, leaving '
                            // EXISTS(…)AND EXISTS(…)'. The group is then appended as 'OR (…)'.
                            sbGroupCus.AppendFormat("OR ({0})",sbItem.Remove(0,3));
                        }
                    }
                    if (sbGroupCus.Length >= 1)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("SELECT COUNT(0) FROM Customer ct");
                        sbSQL.AppendLine("WHERE Customer_ID=@CustomerID");
                        // Remove(0,2) cuts the leading 'OR', so two groups give ' (g1)OR (g2)'
                        // inside the outer parentheses. The count covers the single customer row,
                        // so ret becomes true exactly when that customer exists and matches at
                        // least one group.
                        sbSQL.AppendFormat(" AND ({0})",sbGroupCus.Remove(0,2));
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@CustomerID", DataAccess.DataType.String);
                        spars[0].Value = customerID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1)
                            ret = true;
                    }
                    // Once the answer is known, every temporary table listed in tmps, the rule
                    // copy and each per-field value table, is dropped.
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }
                return ret;

            }
            catch
            {
                throw;
            }
            finally
            {
                // Only a connection this method switched to manual mode is closed here. A caller
                // that came in with manual mode keeps its open session and its own temporary
                // tables.
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 客户是否符合规则
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="customerID">客户编号</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckCustomer(string spromoID, string customerID)
        {
            DataAccess da = new DataAccess();
            return CheckCustomer(da, spromoID, customerID);
        }

        /// <summary>
        /// 检验条件商品
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="tmpDetail">临时销售单表</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckConditionGoods(DataAccess dataAccess, string spromoID, string tmpDetail)
        {
            // Answers whether the sale holds the goods a rule requires as its condition. The sale
            // lines come from the temporary table named by tmpDetail, which the caller creates on
            // the same DataAccess.
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmps = new List<string>();
                bool ret = false;
                // A rule without condition-goods rows accepts any sale.
                if(ExistsAllGoods(dataAccess,spromoID,true)) return true;
                if (!ret)
                {
                    List<string> tmpWheres = new List<string>();
                    // Group type 1 means the sale passes when any one group matches. Any other
                    // value means every group must be matched.
                    int groupType = GetGroupType(dataAccess, spromoID, true);
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsCondition", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    // The group clauses are built exactly as for customers, one AND EXISTS per
                    // field and group, but they test Goods columns through the g alias.
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                                tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();
                        }
                        if (sbItem.Length >= 1)
                        {
                            tmpWheres.Add(sbItem.Remove(0,3).ToString());
                        }
                    }
                    // For type 1, all group clauses are ORed into one count over the Goods rows
                    // whose Goods_No appears as GoodsID in the sale, so one matching item is
                    // enough. Lines are counted whatever their lSale.
                    if (groupType == 1)
                    {
                        StringBuilder sbWhere = new StringBuilder();
                        foreach (string s in tmpWheres)
                        {
                            sbWhere.AppendFormat("OR ({0})", s);
                            sbWhere.AppendLine();
                        }
                        if (sbWhere.Length >= 1)
                        {
                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            // Remove(0,3) strips the first 'OR ', so 'OR (g1)\r\nOR (g2)\r\n'
                            // becomes '(g1)\r\nOR (g2)' inside the outer parentheses.
                            sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND ({1})", tmpDetail, sbWhere.Remove(0, 3));
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1)
                                ret = true;
                        }
                    }
                    else
                    {
                        // For other types, each group is counted on its own, and the loop stops at
                        // the first group with no matching item. Different items may satisfy
                        // different groups. With group 1 'Brand X' and group 2 'Category Y', a
                        // sale holding one Brand X item and a separate Category Y item passes.
                        bool allMatch = true;
                        foreach (string s in tmpWheres)
                        {
                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND {1}", tmpDetail, s);
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            allMatch = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
                            if (!allMatch) break;
                        }
                        ret = allMatch;
                    }

                    // The rule copy and all per-field value tables are dropped before the result
                    // is returned.
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }

                return ret;
            }
            catch
            {
                throw;
            }
            finally
            {
                // As in the other helpers, a connection is closed only when the caller did not
                // already have manual mode on.
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 检验内容商品
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="tmpDetail">销售单表</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckContentGoods(DataAccess dataAccess, string spromoID, string tmpDetail)
        {
            // Mirrors CheckConditionGoods but reads SPromoExGoodsContent and the
            // GoodsContentGroupType property, answering whether the sale holds the goods the rule
            // acts on.
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmps = new List<string>();
                bool ret = false;
                // A rule without content-goods rows accepts any sale.
                if (ExistsAllGoods(dataAccess, spromoID, false)) return true;
                if (!ret)
                {
                    List<string> tmpWheres = new List<string>();
                    // As for condition goods, group type 1 means any one group suffices and any
                    // other value means every group must be matched.
                    int groupType = GetGroupType(dataAccess, spromoID, false);
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsContent", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                                tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();
                        }
                        if (sbItem.Length >= 1)
                        {
                            tmpWheres.Add(sbItem.Remove(0, 3).ToString());
                        }
                    }
                    // Type 1: one OR-joined count over the items in the sale, whatever their
                    // lSale. Any single matching item makes the result true.
                    if (groupType == 1)
                    {
                        StringBuilder sbWhere = new StringBuilder();
                        foreach (string s in tmpWheres)
                        {
                            sbWhere.AppendFormat("OR ({0})", s);
                            sbWhere.AppendLine();
                        }
                        if (sbWhere.Length >= 1)
                        {
                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND ({1})", tmpDetail, sbWhere.Remove(0, 3));
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1)
                                ret = true;
                        }
                    }
                    else
                    {
                        // Other types: every content group needs at least one matching item in the
                        // sale. The first group without one ends the loop with false.
                        bool allMatch = true;
                        foreach (string s in tmpWheres)
                        {
                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND {1}", tmpDetail, s);
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            allMatch = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
                            if (!allMatch) break;
                        }
                        ret = allMatch;
                    }

                    // Drops the rule copy and the per-field value tables that this call created.
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }

                return ret;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 检验当前日期时间是否符合规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate(DataAccess dataAccess, string spromoID, DateTime date)
        {
            int spDateType = 1;
            // Runs the full date check and discards the SpDateType value it reports.
            return CheckDate(dataAccess, spromoID, date, ref spDateType);
        }

        /// <summary>
        /// 检验当前日期时间是否符合规则
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate(string spromoID, DateTime date)
        {
            DataAccess da = new DataAccess();
            return CheckDate(da,spromoID,date);
        }
        
        /// <summary>
        /// 检验活动开始日期是否符合规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate1(DataAccess dataAccess, string spromoID, DateTime date)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoEx A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID");
            // Only the TakeEffectDate/LapseDate range is tested here, with the date cut to
            // midnight: TakeEffectDate <= day < LapseDate. Cancel and Posted are not read by this
            // method.
            sbSQL.AppendLine("AND a.TakeEffectDate<=@Date AND A.LapseDate>@Date");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Date", DataAccess.DataType.DateTime);
            spars[1].Value = date.Date;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
        }

        /// <summary>
        /// 检验活动开始日期是否符合规则
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate1(string spromoID, DateTime date)
        {
            DataAccess da = new DataAccess();
            return CheckDate1(da, spromoID, date);
        }

        /// <summary>
        /// 检验当前日期是否符合规则---年月日
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate2(DataAccess dataAccess, string spromoID, DateTime date)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExYear A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID AND [Year]=@Year");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Year", DataAccess.DataType.Int);
            spars[1].Value = date.Year;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Year, month and day must each have a row matching the sale date, and checking stops
            // at the first table without one. A rule with no SPromoExMonth rows at all fails here,
            // unlike the weekday and time checks, where having no rows means no limit.
            bool ret = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) > 0;
            if (!ret) return false;

            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExMonth A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID AND [Month]=@Month");
            spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Month", DataAccess.DataType.Int);
            spars[1].Value = date.Month;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            ret = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) > 0;
            if (!ret) return false;

            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExDay A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID AND [Day]=@Day");
            spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Day", DataAccess.DataType.Int);
            spars[1].Value = date.Day;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            ret = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) > 0;
            if (!ret) return false;
            return true;
        }

        /// <summary>
        /// 检验当前日期是否符合规则---年月日
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate2(string spromoID, DateTime date)
        {
            DataAccess da = new DataAccess();
            return CheckDate2(da, spromoID, date);
        }

        /// <summary>
        /// 检验是否符合星期
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckWeek(DataAccess dataAccess, string spromoID, DateTime date)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExWeek A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID");
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;

            // A rule with no weekday rows has no weekday limit and passes.
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) <= 0) return true;

            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExWeek A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID AND a.Week=@Week");
            spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Week", DataAccess.DataType.Int);
            // The weekday maps Monday to 1 through Sunday to 7, the same numbering GetSPromoExList
            // uses for its weekday filter.
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    spars[1].Value = 1;
                    break;
                case DayOfWeek.Tuesday:
                    spars[1].Value = 2;
                    break;
                case DayOfWeek.Wednesday:
                    spars[1].Value = 3;
                    break;
                case DayOfWeek.Thursday:
                    spars[1].Value = 4;
                    break;
                case DayOfWeek.Friday:
                    spars[1].Value = 5;
                    break;
                case DayOfWeek.Saturday:
                    spars[1].Value = 6;
                    break;
                case DayOfWeek.Sunday:
                    spars[1].Value = 7;
                    break;
            }
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
        }

        /// <summary>
        /// 检验是否符合星期
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckWeek(string spromoID, DateTime date)
        {
            DataAccess da = new DataAccess();
            return CheckWeek(da, spromoID, date);
        }

        /// <summary>
        /// 检验当前时间是否符合规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckTime(DataAccess dataAccess, string spromoID, DateTime date)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExTime A");
            sbSQL.AppendLine("WHERE a.SPromoID=@SPromoID");
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // A rule with no time rows has no time-of-day limit and passes.
            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) <= 0) return true;

            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExTime A");
            sbSQL.AppendLine("WHERE A.SPromoID=@SPromoID");
            sbSQL.AppendLine("AND A.StartTime<=@Time AND A.EndTime>=@Time");
            spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Time", DataAccess.DataType.String);
            // The time is sent as zero-padded 24-hour HH:mm text, and the range test is an
            // inclusive text comparison. A sale at 18:00 passes a window that ends at '18:00'.
            spars[1].Value = date.ToString("HH:mm");
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
        }

        /// <summary>
        /// 检验当前时间是否符合规则
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckTime(string spromoID, DateTime date)
        {
            DataAccess da = new DataAccess();
            return CheckTime(da, spromoID, date);
        }

        /// <summary>
        /// 检验当前日期时间是否符合规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate(DataAccess dataAccess, string spromoID, DateTime date, ref int spDateType)
        {
            // spDateType is first set to 1 and then overwritten by the stored property, so the
            // caller gets back the rule's own setting even when the date check fails.
            spDateType = 1;
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.Length = 0;
            sbSQL.AppendLine("SELECT Value FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = SpDateTypeProperName;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Type 1 tests the effective-date range and type 2 tests the year, month and day
            // tables. Any other value skips both, leaving only the weekday and time limits.
            spDateType = ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs));
            switch (spDateType)
            {
                case 1:
                    if (!CheckDate1(dataAccess, spromoID, date)) return false;
                    break;
                case 2:
                    if (!CheckDate2(dataAccess, spromoID, date)) return false;
                    break;
            }
            
            // The weekday and time limits apply to every SpDateType. They are checked only after
            // the date part has passed.
            if (!CheckWeek(dataAccess, spromoID, date)) return false;
            if (!CheckTime(dataAccess, spromoID, date)) return false;
            return true;
        }

        /// <summary>
        /// 检验当前日期时间是否符合规则
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="date">销售时间</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public static bool CheckDate(string spromoID, DateTime date, ref int spDateType)
        {
            DataAccess da = new DataAccess();
            return CheckDate(da, spromoID, date, ref spDateType);
        }

        /// <summary>
        /// 取得组合类型
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="isCondition">是否条件商品</param>
        /// <returns>返回<see cref="int"/>-组合类型</returns>
        public static int GetGroupType(DataAccess dataAccess, string spromoID, bool isCondition)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT Value FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = isCondition ? SPromoEx.GoodsConditionGroupTypeProperName : SPromoEx.GoodsContentGroupTypeProperName;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Returns the stored Value as an int. The goods checks in this class treat 1 as 'any
            // group suffices' and every other value as 'all groups are needed'.
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs));
        }

        /// <summary>
        /// 取得组合类型
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="isCondition">是否条件商品</param>
        /// <returns>返回<see cref="int"/>-组合类型</returns>
        public static int GetGroupType(string spromoID, bool isCondition)
        {
            DataAccess da = new DataAccess();
            return GetGroupType(da, spromoID, isCondition);
        }

        /// <summary>
        /// 是否循环计算
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>        
        /// <returns>返回<see cref="bool"/>-true:循环计算，false:不循环计算</returns>
        public static bool IsLoopCalculate(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT Value FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = dataAccess.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = SPromoEx.LoopCalculatePropName;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // The Value text goes through ConvertService.ConvertToBool. ExecSPromoEx hands the
            // result to each rule's ExecSPromoEx as isLoop.
            return ConvertService.ConvertToBool(dataAccess.ExecuteScalar(cs));
        }

        /// <summary>
        /// 是否循环计算
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:循环计算，false:不循环计算</returns>
        public static bool IsLoopCalculate(string spromoID)
        {
            DataAccess da = new DataAccess();
            return IsLoopCalculate(da, spromoID);
        }

        /// <summary>
        /// 判断是否全部客户
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:全部客户参加，false:部分客户参加</returns>
        public static bool ExistsAllCustomer(DataAccess dataAccess, string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExCustomer");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Zero customer rows means the rule is open to all customers. Any row at all, in any
            // group, makes it restricted.
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) == 0;
        }

        /// <summary>
        /// 判断是否全部客户
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:全部客户参加，false:部分客户参加</returns>
        public static bool ExistsAllCustomer(string spromoID)
        {
            DataAccess da = new DataAccess();
            return ExistsAllCustomer(da, spromoID);
        }

        /// <summary>
        /// 判断是否存在商品指定商品记录
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:存在，false:不存在</returns>
        public static bool ExistsGoodsRecord(DataAccess dataAccess, string spromoID, bool isCondition)
        {
            StringBuilder sbSQL = new StringBuilder();
            // isCondition picks between the condition table and the content table. The count is
            // over all of the rule's rows in that table, across groups and fields.
            if (isCondition)
                sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExGoodsCondition");
            else
                sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExGoodsContent");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            return ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1;
        }

        /// <summary>
        /// 判断是否存在商品指定商品记录
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:存在，false:不存在</returns>
        public static bool ExistsGoodsRecord(string spromoID, bool isCondition)
        {
            DataAccess da = new DataAccess();
            return ExistsGoodsRecord(da, spromoID, isCondition);
        }

        /// <summary>
        /// 判断是否全部商品
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:全部商品参加，false:部分商品参加</returns>
        public static bool ExistsAllGoods(DataAccess dataAccess, string spromoID, bool isCondition)
        {
            // Inverts ExistsGoodsRecord: no goods rows of the chosen kind means the rule covers
            // all goods.
            return !ExistsGoodsRecord(dataAccess, spromoID, isCondition);
        }

        /// <summary>
        /// 判断是否全部商品
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/>-true:全部商品参加，false:部分商品参加</returns>
        public static bool ExistsAllGoods(string spromoID, bool isCondition)
        {
            DataAccess da = new DataAccess();
            return ExistsAllGoods(da, spromoID, isCondition);
        }
        /// <summary>
        /// 执行促销单-适用于循环计算
        /// </summary>
        /// <param name="dataAccess">数据库操作</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="tmpDetail">销售单临时表</param>
        /// <param name="vip">会员是否存在，存在则为会员编号</param>
        /// <returns>返回<see cref="DataTable"/>-促销单</returns>
        public static DataTable PrepareExecSPromoEx_New(DataAccess dataAccess,
            string spromoID, string tmpDetail, string vip)
        {
            // Flags lines for one rule on an existing temporary detail table without copying the
            // sale again. GetSPromoExList calls it once per candidate rule on the same table.
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                sbSQL.Length = 0;
                // Both flags are cleared on every row first, so flags left by the previous rule on
                // the same temporary table cannot carry over.
                sbSQL.AppendFormat("UPDATE [{0}] SET _IsContent=0,_IsCondition=0", tmpDetail);
                dataAccess.ExecuteNonQuery(sbSQL.ToString());

                //条件
                if (ExistsAllGoods(dataAccess, spromoID, true))
                {
                    sbSQL.Length = 0;
                    // With no condition-goods rows, every ordinary sale line, with lSale '销售',
                    // becomes a condition line. Lines with any other lSale stay at 0.
                    sbSQL.AppendFormat("UPDATE [{0}] SET _IsCondition=1 WHERE lSale='销售'", tmpDetail);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());
                }
                else
                {
                    List<string> tmps = new List<string>();
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsCondition", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);
                    sbSQL.Length = 0;
                    // Indexes the rule copy on FieldName and GroupID, the two columns every
                    // per-group query below filters on.
                    sbSQL.AppendFormat("CREATE CLUSTERED INDEX [K_FieldName] ON [{0}]([FieldName] ASC)", tmp);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("CREATE INDEX [K_GroupID] ON [{0}]([GroupID] ASC)", tmp);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    StringBuilder sbGroupGoods = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            sbSQL.Length = 0;
                            // Each per-field value table is indexed on Value, the column the
                            // EXISTS test in the UPDATE compares against.
                            sbSQL.AppendFormat("CREATE CLUSTERED INDEX [K_Value] ON [{0}]([Value] ASC)", tmpField);
                            dataAccess.ExecuteNonQuery(sbSQL.ToString());
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();

                        }
                        if (sbItem.Length >= 1)
                        {
                            sbGroupGoods.AppendFormat("OR ({0})", sbItem.Remove(0, 3));
                        }
                    }
                    // Unlike CheckConditionGoods, the groups are always joined with OR here and
                    // GetGroupType is not read. A line counts as a condition line if its item
                    // matches any one group.
                    if (sbGroupGoods.Length >= 1)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("UPDATE A SET _IsCondition=1");
                        sbSQL.AppendFormat("FROM [{0}] A", tmpDetail);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("INNER JOIN Goods G ON A.GoodsID=G.Goods_No");
                        // Only lines with lSale '销售' can be flagged. Lines that ExecSPromoEx
                        // relabelled '促销0' never are.
                        sbSQL.AppendFormat("WHERE A.lSale='销售' AND ({0})", sbGroupGoods.Remove(0, 3));
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.CommandType = System.Data.CommandType.Text;
                        dataAccess.ExecuteNonQuery(cs);
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }

                //内容
                if (ExistsAllGoods(dataAccess, spromoID, false))
                {
                    sbSQL.Length = 0;
                    // With no content-goods rows, every '销售' line becomes a content line.
                    sbSQL.AppendFormat("UPDATE [{0}] SET _IsContent=1 WHERE lSale='销售'", tmpDetail);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());
                }
                else
                {
                    List<string> tmps = new List<string>();
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsContent", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    StringBuilder sbGroupGoods = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();

                        }
                        if (sbItem.Length >= 1)
                        {
                            sbGroupGoods.AppendFormat("OR ({0})", sbItem.Remove(0, 3));
                        }
                    }
                    if (sbGroupGoods.Length >= 1)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("UPDATE A SET _IsContent=1");
                        sbSQL.AppendFormat("FROM [{0}] A", tmpDetail);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("INNER JOIN Goods G ON A.GoodsID=G.Goods_No");
                        // Content lines follow the same rule as condition lines: '销售' only, and
                        // any one group is enough.
                        sbSQL.AppendFormat("WHERE A.lSale='销售' AND ({0})", sbGroupGoods.Remove(0, 3));
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.CommandType = System.Data.CommandType.Text;
                        dataAccess.ExecuteNonQuery(cs);
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }
                // The flagged rows are read back into a new DataTable. The temporary detail table
                // itself stays in place for the next rule.
                sbSQL.Length = 0;
                sbSQL.AppendFormat("SELECT * FROM [{0}]", tmpDetail);
                DataAccess.CommandStruct cs1 = new DataAccess.CommandStruct();
                cs1.CommandText = sbSQL.ToString();
                cs1.CommandType = System.Data.CommandType.Text;
                return dataAccess.ExecuteQueryDataTable(cs1);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 执行促销单
        /// </summary>
        /// <param name="dataAccess">数据库操作</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="dtDetail">销售单，LocalDetail</param>
        /// <param name="vip">会员是否存在，存在则为会员编号</param>
        /// <returns>返回<see cref="DataTable"/>-促销单</returns>
        public static DataTable PrepareExecSPromoEx(DataAccess dataAccess,
            string spromoID, DataTable dtDetail, string vip)
        {
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;

                StringBuilder sbSQL = new StringBuilder();

                // Each call copies dtDetail into a new temporary table. The UPDATE below writes
                // _IsContent and _IsCondition, so the copy must have both columns; ExecSPromoEx
                // adds them to its Detail table before the first call. The returned DataTable is
                // built from that copy, not from dtDetail.
                string tmpDetail = dataAccess.DataTableToSqlTmpTable(string.Empty, dtDetail);
                sbSQL.Length = 0;
                sbSQL.AppendFormat("UPDATE [{0}] SET _IsContent=0,_IsCondition=0", tmpDetail);
                dataAccess.ExecuteNonQuery(sbSQL.ToString());

                #region 条件
                // The condition and content flagging below repeats PrepareExecSPromoEx_New step
                // for step: a rule without goods rows flags every '销售' line, and otherwise any one
                // matching group flags a line.
                if (ExistsAllGoods(dataAccess, spromoID, true))
                {
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("UPDATE [{0}] SET _IsCondition=1 WHERE lSale='销售'", tmpDetail);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());
                }
                else
                {
                    List<string> tmps = new List<string>();
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsCondition", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    StringBuilder sbGroupGoods = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();

                        }
                        if (sbItem.Length >= 1)
                        {
                            sbGroupGoods.AppendFormat("OR ({0})", sbItem.Remove(0, 3));
                        }
                    }
                    // Groups are joined with OR whatever the GoodsConditionGroupType property
                    // says.
                    if (sbGroupGoods.Length >= 1)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("UPDATE A SET _IsCondition=1");
                        sbSQL.AppendFormat("FROM [{0}] A", tmpDetail);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("INNER JOIN Goods G ON A.GoodsID=G.Goods_No");
                        sbSQL.AppendFormat("WHERE A.lSale='销售' AND ({0})", sbGroupGoods.Remove(0, 3));
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.CommandType = System.Data.CommandType.Text;
                        dataAccess.ExecuteNonQuery(cs);
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }
                #endregion 条件
                #region 内容
                if (ExistsAllGoods(dataAccess, spromoID, false))
                {
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("UPDATE [{0}] SET _IsContent=1 WHERE lSale='销售'", tmpDetail);
                    dataAccess.ExecuteNonQuery(sbSQL.ToString());
                }
                else
                {
                    List<string> tmps = new List<string>();
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsContent", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    StringBuilder sbGroupGoods = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field);
                            sbSQL.AppendLine();

                        }
                        if (sbItem.Length >= 1)
                        {
                            sbGroupGoods.AppendFormat("OR ({0})", sbItem.Remove(0, 3));
                        }
                    }
                    if (sbGroupGoods.Length >= 1)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendLine("UPDATE A SET _IsContent=1");
                        sbSQL.AppendFormat("FROM [{0}] A", tmpDetail);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("INNER JOIN Goods G ON A.GoodsID=G.Goods_No");
                        sbSQL.AppendFormat("WHERE A.lSale='销售' AND ({0})", sbGroupGoods.Remove(0, 3));
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.CommandType = System.Data.CommandType.Text;
                        dataAccess.ExecuteNonQuery(cs);
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }
                #endregion 内容
                sbSQL.Length = 0;
                sbSQL.AppendFormat("SELECT * FROM [{0}]", tmpDetail);
                // Reads the flagged copy back. The caller gets a new table whose rows carry the
                // sale's columns plus the two fresh flags.
                return dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 执行促销单
        /// </summary>
        /// <param name="dtSPromo">促销单<see cref="PrepareExecSPromoEx"/></param>
        /// <param name="dtDetail">销售单</param>
        /// <param name="vip">会员是否存在，存在则为会员编号</param>
        /// <param name="discountDigit">折扣的小数位数，-1位不取舍</param>
        /// <param name="discountAmount">折扣金额</param>
        /// <returns>返回<see cref="DataSet"/>-数据表<c>Detail</c>销售单，<c>TokenCoil</c>券</returns>
        public static DataSet ExecSPromoEx(DataTable dtSPromo, DataTable dtDetail, string vip, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            #region 分析实现方法
            //1.遍历促销单
            //2.调用ISPromoEx.ExecSPromoEx执行该活动规则（应满足循环性，即多次计算结果是一致的）
            //3.将执行结果返回 
            #endregion 分析实现方法
            discountAmount = 0.00M;
            // Works on a copy, so the caller's dtDetail is not changed. The copy becomes the
            // Detail table of the returned DataSet.
            DataTable dtResult = dtDetail.Copy();
            dtResult.TableName = "Detail";
            if (!dtResult.Columns.Contains("BalanceDiscount"))
            {
                dtResult.Columns.Add("BalanceDiscount", typeof(decimal));
            }
            // Every line starts with BalanceDiscount 1. The rule loop reads 1 as 'not yet given a
            // balance discount'.
            foreach (DataRow dr in dtResult.Rows)
            {
                dr["BalanceDiscount"] = 1;
            }

            #region 构造一个DataSet
            DataSet ds = new DataSet();
            ds.Tables.Add(dtResult);
            // TokenCoil starts empty with TokenNo and a decimal Amount. It travels with the
            // DataSet from one plug-in to the next, so whatever one rule adds there stays for the
            // later rules and the caller.
            DataTable dtTokenCoil = new DataTable("TokenCoil");
            dtTokenCoil.Columns.Add("TokenNo");
            dtTokenCoil.Columns.Add("Amount", typeof(decimal));
            ds.Tables.Add(dtTokenCoil);
            #endregion 构造一个DataSet

            DataAccess da = new DataAccess();
            #region 在执行之前，先将所有折扣调为一折，然后遍历所有活动看是否有活动不打折的设置
            int i;
            // If any rule in the list has VipNotDiscount set, every '销售' line is first put back at
            // full retail price.
            for (i = 0; i < dtSPromo.Rows.Count; i++)
            {
                DataRow dr = dtSPromo.Rows[i];
                string spID = ConvertService.ConvertToString(dr["SPromoID"]);
                if (CheckVipNotDiscount(da, spID))
                {
                    DataView dv = ds.Tables["Detail"].DefaultView;
                    dv.RowFilter = "lSale='销售'";
                    foreach (DataRowView drv in dv)
                    {
                        DataRow drNew = drv.Row;
                        drNew["Discount"] = 1.00;
                        // A Discount of 1.00 puts the line back at its RetailPrice. With -1 for
                        // the digits and the price type, ToDecimal's default branch leaves the
                        // price unrounded, and Amount is rounded to two places. Example:
                        // RetailPrice 19.90 and quantity 3 give RetailPriceUP 19.90 and Amount
                        // 59.70.
                        CalByDiscount(drNew, -1, -1);
                    }
                    dv.RowFilter = "";
                    // One such rule is enough, so the reset runs at most once, however many rules
                    // set the flag.
                    break;
                }
            }
            #endregion 在执行之前，先将所有折扣调为一折，然后遍历所有活动看是否有活动不打折的设置
            // oldAmount is taken after the reset, so when a VipNotDiscount rule is in the list the
            // final discountAmount is measured from full retail prices.
            decimal oldAmount = ConvertService.ConvertToDecimal(dtResult.Compute("SUM(Amount)", ""));
            // _IsSPromo remembers lines a rule marked '促销' across rules. The two flag columns give
            // PrepareExecSPromoEx the columns its UPDATE writes.
            dtResult.Columns.Add("_IsSPromo", typeof(int));
            dtResult.Columns.Add("_IsCondition", typeof(int));
            dtResult.Columns.Add("_IsContent", typeof(int));
            #region 执行活动
            // Rules run in the row order of dtSPromo, each on the Detail left by the one before. A
            // line discounted by an earlier rule enters a later rule at its new price.
            for (i = 0; i < dtSPromo.Rows.Count; i++)
            {
                DataRow dr = dtSPromo.Rows[i];
                string spID = ConvertService.ConvertToString(dr["SPromoID"]);
                //活动类型
                int spTypeID = ConvertService.ConvertToInt(dr["SPromoTypeID"]);
                //加载指定的活的规则
                ISPromoEx instance = SPromoEx.LoadSPromoEx(spTypeID);
                // A rule whose plug-in cannot be loaded is skipped, and the Detail is passed on
                // unchanged.
                if (instance == null)
                {
                    continue;
                }
                dtResult = ds.Tables["Detail"];
                // Re-flags the current Detail for this rule. The returned table is new and comes
                // from a temporary copy, so any row state the last rule left behind is not carried
                // into it.
                dtResult = PrepareExecSPromoEx(da, spID, dtResult, vip);//prepare

                //取得是否循环计算
                bool isLoop = IsLoopCalculate(da, spID);
                //取得余额折扣点
                decimal balDis = GetBalanceDiscount(spID);
                //实际执行满足活动规则的余额规则
                DataView dvExec = new DataView(dtResult);
                dvExec.RowFilter = "_IsContent=1 AND BalanceDiscount=1";
                foreach (DataRowView drv in dvExec)
                {
                    drv["BalanceDiscount"] = balDis;
                }
                decimal discAmount = 0.0M;

                dtResult.TableName = "Detail";
                int j;
                // Every table except TokenCoil and ExchangeIntegral is removed, including the
                // previous Detail and any extra tables the last plug-in returned. The loop runs
                // backwards so removing a table does not skip the next one.
                for (j = ds.Tables.Count - 1; j >= 0; j--)
                {
                    DataTable dt = ds.Tables[j];
                    if (dt.TableName.Equals("TokenCoil"))
                    {
                        continue;
                    }
                    else
                    {
                        if (dt.TableName.Equals("ExchangeIntegral")) continue;//会员验证兑换明细表
                        ds.Tables.Remove(dt);
                    }
                }
                ds.AcceptChanges();

                // A copy of the freshly flagged detail, still named Detail, goes into the DataSet.
                // It is kept apart from the DataTable that PrepareExecSPromoEx returned.
                ds.Tables.Add(dtResult.Copy());//ds序号1
                // TokenCoil is copied, removed and added back so it sits after Detail in table
                // order. Its rows carry over unchanged from the previous rule.
                DataTable dtToken = ds.Tables["TokenCoil"].Copy();
                ds.Tables.Remove("TokenCoil");
                ds.Tables.Add(dtToken);
                //执行
                ds = instance.ExecSPromoEx(spID, ds, vip, isLoop, discountDigit, discountPriceType, out discAmount);
                // Each rule's own discount is added up here. The sum is overwritten by the
                // total-difference figure once all rules have run.
                discountAmount += discAmount;
                dtResult = ds.Tables["Detail"];

                #region 合并
                foreach (DataRow dr1 in dtResult.Rows)
                {
                    // Every line, whether this rule touched it or not, has RetailPriceUP rounded
                    // by the price type and Amount and Discount recalculated from it. After each
                    // rule, Amount equals RetailPriceUP times Quantity, rounded to two places.
                    CalByDiscountPrice(dr1, discountDigit, discountPriceType);
                    if (ConvertService.ConvertToString(dr1["lSale"]) == "促销")
                    {
                        // A line the promotion left at price zero keeps the label 促销0, and the
                        // later promotions' preparation, which only flags lSale='销售' rows,
                        // passes it over.
                        if (ConvertService.ConvertToDecimal(dr1["RetailPriceUP"]) == 0)
                        {
                            dr1["lSale"] = "促销0";
                        }
                        // Other promoted lines are turned back into ordinary sale lines after
                        // each promotion, so the next promotion's preparation still sees them.
                        // _IsSPromo keeps the fact that they were promoted.
                        else
                        {
                            dr1["lSale"] = "销售";
                            dr1["_IsSPromo"] = 1;
                        }
                    }
                }
                #endregion 合并
                // Commits the relabelling, so the next rule's copy and preparation start from a
                // DataSet without pending changes.
                ds.AcceptChanges();
            }
            #endregion 执行活动

            #region 生成新的数据源
            //创建新的dtResult
            dtResult.AcceptChanges();
            // Clears any filter or sort a plug-in left on the default view, so the final pass and
            // the caller see every line in table order.
            dtResult.DefaultView.RowFilter = "";
            dtResult.DefaultView.Sort = "";
            foreach (DataRow dr in dtResult.Rows)
            {
                // A last recalculation with the same rounding settings, so the returned Amount,
                // Discount and RetailPriceUP agree with one another.
                CalByDiscountPrice(dr, discountDigit, discountPriceType);
                // This restores the promotion label on every line that any promotion touched and
                // that kept a price, using the flag kept across the loop, before the helper
                // columns are dropped.
                if (ConvertService.ConvertToInt(dr["_IsSPromo"]) == 1)
                    dr["lSale"] = "促销";
            }
            ds.AcceptChanges();
            // The three helper columns are removed before the DataSet is returned. BalanceDiscount
            // stays in the result.
            if (dtResult.Columns.Contains("_IsCondition"))
                dtResult.Columns.Remove("_IsCondition");
            if (dtResult.Columns.Contains("_IsContent"))
                dtResult.Columns.Remove("_IsContent");
            if (dtResult.Columns.Contains("_IsSPromo"))
                dtResult.Columns.Remove("_IsSPromo");            
            #endregion 生成新的数据源
            // The new total is read after the helper columns are gone. Lines relabelled '促销0' are
            // still summed at their price of zero.
            decimal newAmount = ConvertService.ConvertToDecimal(ds.Tables["Detail"].Compute("SUM(Amount)", ""));
            // Replaces the sum of the plug-ins' amounts with the overall drop in the Detail total,
            // passed through the price type and rounded to two places. Example: oldAmount 200.00
            // and newAmount 172.55 give 27.45 with type 0 and 27 with type 1.
            discountAmount = Math.Round(ToDecimal(discountPriceType, oldAmount - newAmount), 2);
            return ds;
        }

        /// <summary>
        /// Works backwards from a line's Amount to its unit price: price = ToDecimal(type, Amount /
        /// Quantity). Discount is then price / RetailPrice, and Amount is rebuilt from the rounded
        /// price. Example: Amount 100, Quantity 3, type 0 give 33.33. With RetailPrice 50 and 2
        /// digits, Discount is 0.67. Amount becomes 99.99, so rounding the unit price can move
        /// Amount by a cent.
        /// </summary>
        public static DataRow CalByAmount(DataRow dr, int discountDigit, int discountPriceType)
        {
            decimal amount = ConvertService.ConvertToDecimal(dr["Amount"]);
            int qty = ConvertService.ConvertToInt(dr["Quantity"]);
            decimal newPrice = 0.00M;
            // A quantity of zero gives a price of zero instead of dividing by zero.
            if (qty == 0)
                newPrice = 0.00M;
            else
            {
                newPrice = ToDecimal(discountPriceType, amount / qty);
            }
            dr["RetailPriceUP"] = newPrice;

            decimal retailPrice = ConvertService.ConvertToDecimal(dr["RetailPrice"]);
            // A RetailPrice of zero gives Discount 0 instead of dividing by zero. Discount is left
            // unrounded when discountDigit is -1.
            if (retailPrice == 0)
                dr["Discount"] = 0;
            else
            {
                if (discountDigit == -1)
                    dr["Discount"] = newPrice / retailPrice;
                else
                    dr["Discount"] = Math.Round(newPrice / retailPrice, discountDigit);
            }
            dr["Amount"] = Math.Round(newPrice * qty, 2);
            return dr;
        }

        /// <summary>
        /// Treats RetailPriceUP as the truth and derives the rest from it. Example: RetailPriceUP
        /// 12.345 with type 0 becomes 12.35. Quantity 2 gives Amount 24.70. RetailPrice 19 with 2
        /// digits gives Discount 0.65. ExecSPromoEx calls this on every line after each rule and
        /// once more at the end.
        /// </summary>
        public static DataRow CalByDiscountPrice(DataRow dr, int discountDigit, int discountPriceType)
        {            
            decimal curPrice = ConvertService.ConvertToDecimal(dr["RetailPriceUP"]);
            curPrice = ToDecimal(discountPriceType, curPrice);
            dr["RetailPriceUP"] = curPrice;
            int qty = ConvertService.ConvertToInt(dr["Quantity"]);
            dr["Amount"] = Math.Round(curPrice * qty, 2);
            decimal retailPrice = ConvertService.ConvertToDecimal(dr["RetailPrice"]);
            // A RetailPrice of zero sets Discount to 0 and does not divide. A discountDigit of -1
            // keeps the full decimal ratio.
            if (retailPrice == 0)
                dr["Discount"] = 0;
            else
            {
                if (discountDigit == -1)
                    dr["Discount"] = curPrice / retailPrice;
                else
                    dr["Discount"] = Math.Round(curPrice / retailPrice, discountDigit);
            }
            return dr;
        }

        /// <summary>
        /// Treats Discount as the truth. The discount is rounded first when discountDigit is not
        /// -1, then multiplied by RetailPrice and rounded by the price type. Example: Discount 0.85
        /// and RetailPrice 25.90 give 22.015, which type 1 turns into 22. Quantity 3 then gives
        /// Amount 66.00.
        /// </summary>
        public static DataRow CalByDiscount(DataRow dr, int discountDigit, int discountPriceType)
        {
            decimal discount = ConvertService.ConvertToDecimal(dr["Discount"]);
            if (discountDigit != -1)
            {
                discount = Math.Round(discount, discountDigit);
                dr["Discount"] = discount;
            }

            decimal retailPrice = ConvertService.ConvertToDecimal(dr["RetailPrice"]);
            // With a RetailPrice of zero, RetailPriceUP becomes 0. Because the local retailPrice
            // stays 0, Amount also becomes 0.
            if (retailPrice == 0)
                dr["RetailPriceUP"] = 0;
            else
            {
                // The local retailPrice is reused to hold the discounted unit price, which is what
                // the Amount step below multiplies by.
                retailPrice = ToDecimal(discountPriceType, discount * retailPrice);
                dr["RetailPriceUP"] = retailPrice;
            }
            int qty = ConvertService.ConvertToInt(dr["Quantity"]);
            dr["Amount"] = Math.Round(retailPrice * qty, 2);
            return dr;
        }

        /// <summary>
        /// 选取促销单执行情况（折扣详情）
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="dtSPromo">促销单</param>
        /// <returns>返回<see cref="DataTable"/>-折扣详情<c>SPromoExProp</c></returns>
        public static DataTable GetSPromoExProp(DataAccess dataAccess, DataTable dtSPromo)
        {
            bool manual = dataAccess.ManualConnection;
            try
            {
                dataAccess.ManualConnection = true;
                // The rule list is sent to a temporary table on this connection so the join below
                // stays on the server. Only its SPromoID column is read.
                string sp = dataAccess.DataTableToSqlTmpTable(string.Empty, dtSPromo);
                StringBuilder sbSQL = new StringBuilder();
                sbSQL.AppendLine("SELECT a.* FROM SPromoExProp a");
                // Returns every SPromoExProp row for the listed rules. A rule listed twice in
                // dtSPromo gets its property rows twice because of the inner join.
                sbSQL.AppendFormat("INNER JOIN [{0}] b ON a.SPromoID=b.SPromoID", sp);
                return dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    dataAccess.Close();
                    dataAccess.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 选取促销单执行情况（折扣详情）
        /// </summary>
        /// <param name="dtSPromo">促销单</param>
        /// <returns>返回<see cref="DataTable"/>-折扣详情<c>SPromoExProp</c></returns>
        public static DataTable GetSPromoExProp(DataTable dtSPromo)
        {
            DataAccess da = new DataAccess();
            return GetSPromoExProp(da, dtSPromo);
        }

        /// <summary>
        /// 取出规则属性
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="name">规则属性名称</param>        
        /// <returns>返回<see cref="object"/>-属性值</returns>
        public static object GetPropValue(string spromoID,string name)
        {
            DataAccess da = new DataAccess();
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT Value FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name");
            IDataParameter[] spars = new IDataParameter[2];
            spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = da.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = name;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Returns the raw scalar, the Value of the first matching row, without conversion.
            // Callers convert it themselves. It uses its own DataAccess, not a caller's.
            return da.ExecuteScalar(cs);
        }


        /// <summary>
        /// 取得规则列表（之前已经有对内容商品和条件商品根据库存进行了过滤）
        /// </summary>
        /// <param name="date">销售日期</param>
        /// <param name="customerID">客户</param>
        /// <param name="vip">会否存在</param>
        /// <returns></returns>
        public static DataTable GetSPromoExList(DateTime date, string customerID, string vip)
        {
            // An earlier candidate list. It applies the same status, SpDateType, date, weekday,
            // time and member filters as the other overload, but keeps type 17, skips the goods
            // and plug-in checks, and tests customers with the temporary-table CheckCustomer
            // instead of the stored filter text.
            DataAccess da = new DataAccess();
            try
            {
                DateTime now = DateTime.Now;
                date = date.Date;
                date = date.AddHours(now.Hour);
                date = date.AddMinutes(now.Minute);
                date = date.AddSeconds(now.Second);
                // Manual mode keeps one session open, so the ## candidate table below stays
                // visible to every later DELETE and to the final read.
                da.ManualConnection = true;
                string tmp = "##" + Guid.NewGuid().ToString("N");
                StringBuilder sbSQL = new StringBuilder();
                sbSQL.AppendFormat("SELECT * INTO [{0}] FROM (", tmp);
                sbSQL.AppendLine("SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 1 SpDateType");
                sbSQL.AppendLine();
                sbSQL.AppendLine("FROM SPromoEx A");
                sbSQL.AppendLine("INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID");
                sbSQL.AppendLine("INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='1'");
                sbSQL.AppendLine("WHERE A.Cancel=0 AND A.Posted=1");
                sbSQL.AppendLine("AND A.TakeEffectDate<=@Date AND A.LapseDate>@Date");
                sbSQL.AppendLine("AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')");
                sbSQL.AppendLine("AND A.SPromoTypeID<>18");
                sbSQL.AppendLine("UNION ALL");
                sbSQL.AppendLine("SELECT DISTINCT A.SPromoID,A.Manual_ID,A.SPromoTypeID,B.SPromoType,A.Description,A.Remark, 2 SpDateType");
                sbSQL.AppendLine();
                sbSQL.AppendLine("FROM SPromoEx A");
                sbSQL.AppendLine("INNER JOIN SPromoExType B ON A.SPromoTypeID=B.SPromoTypeID");
                sbSQL.AppendLine("INNER JOIN SPromoExProp C ON A.SPromoID=C.SPromoID AND Name='SpDateType' AND VALUE='2'");
                sbSQL.AppendLine("WHERE A.Cancel=0 AND A.Posted=1");
                sbSQL.AppendLine("AND NOT EXISTS(SELECT * FROM SPromoExProp WHERE SPromoID=A.SPromoID AND Name='IsUnitPriceType' AND Value='1')");
                sbSQL.AppendLine("AND A.SPromoTypeID<>18");
                sbSQL.Append(") Z");
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Date", DataAccess.DataType.DateTime);
                // @Date is the day at midnight, as in the other overload: TakeEffectDate <= day <
                // LapseDate, and only SpDateType 1 rules are range-checked.
                spars[0].Value = date.Date;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                //过滤掉会员优惠
                if (string.IsNullOrEmpty(vip))
                {
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExProp B");
                    sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND Name='OnlyVip' AND Value='1')");
                    da.ExecuteNonQuery(sbSQL.ToString());
                }

                //过滤不符合时间的活动-----------------------------------------------------------------
                sbSQL.Length = 0;
                // The year, month and day deletes keep a SpDateType 2 rule only if all three
                // tables hold a row for the sale's value. SpDateType 1 rules pass through.
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExYear B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Year]=@Year)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Year", DataAccess.DataType.Int);
                spars[0].Value = date.Year;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExMonth B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Month]=@Month)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Month", DataAccess.DataType.Int);
                spars[0].Value = date.Month;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                sbSQL.AppendLine("WHERE A.SpDateType=2 AND NOT EXISTS(SELECT * FROM SPromoExDay B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Day]=@Day)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Day", DataAccess.DataType.Int);
                spars[0].Value = date.Day;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                // Rules with weekday rows must have one for today's number, Monday 1 to Sunday 7.
                // Rules with none are kept.
                sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExWeek B WHERE B.SPromoID=A.SPromoID)");
                sbSQL.AppendLine(" AND NOT EXISTS(SELECT * FROM SPromoExWeek B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND [Week]=@Week)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Week", DataAccess.DataType.Int);
                spars[0].Value = 0;
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        spars[0].Value = 1;
                        break;
                    case DayOfWeek.Tuesday:
                        spars[0].Value = 2;
                        break;
                    case DayOfWeek.Wednesday:
                        spars[0].Value = 3;
                        break;
                    case DayOfWeek.Thursday:
                        spars[0].Value = 4;
                        break;
                    case DayOfWeek.Friday:
                        spars[0].Value = 5;
                        break;
                    case DayOfWeek.Saturday:
                        spars[0].Value = 6;
                        break;
                    case DayOfWeek.Sunday:
                        spars[0].Value = 7;
                        break;
                }
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                sbSQL.Length = 0;
                sbSQL.AppendFormat("DELETE A FROM [{0}] A", tmp);
                sbSQL.AppendLine();
                // Rules with time rows must have a window whose zero-padded HH:mm text range
                // includes the current time. Rules with none are kept.
                sbSQL.AppendLine("WHERE EXISTS(SELECT * FROM SPromoExTime B WHERE B.SPromoID=A.SPromoID)");
                sbSQL.AppendLine(" AND NOT EXISTS(SELECT * FROM SPromoExTime B");
                sbSQL.AppendLine("     WHERE B.SPromoID=A.SPromoID AND B.StartTime<=@Time AND B.EndTime>=@Time)");
                spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@Time", DataAccess.DataType.String);
                spars[0].Value = date.ToString("HH:mm");
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                da.ExecuteNonQuery(cs);

                //检查活动类型
                DataTable dt = da.ExecuteQueryDataTable(string.Format("SELECT * FROM [{0}]", tmp));
                int i;
                // Walks backwards and marks failures with Delete. The CheckCustomer overload used
                // here builds its own temporary tables on this shared connection and leaves the
                // connection open because manual mode is already on.
                for (i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow dr1 = dt.Rows[i];
                    string spromoID = ConvertService.ConvertToString(dr1["SPromoID"]);
                    //客户
                    if (!CheckCustomer(da, spromoID, customerID))
                    {
                        dr1.Delete();
                        continue;
                    }
                }
                // AcceptChanges drops the deleted rows. Unlike the other overload, the SpDateType
                // column stays in the result.
                dt.AcceptChanges();
                return dt;
            }
            catch
            {
                throw;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 查询系统是否有某设置
        /// </summary>
        /// <param name="Options">设置项:默认为空</param>
        /// <returns></returns>
        public static string GetOptions(string Options)
        {
            DataAccess da = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            // ISNULL turns a NULL Data into an empty string, so a present but empty option and a
            // missing option both end as "".
            cs.CommandText = "SELECT ISNULL(Data,'') FROM Options WHERE [Name]=@Name";
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = da.AddParameter("@Name", DataAccess.DataType.String);
            // A null option name is sent as an empty string, so the query still runs and usually
            // finds no row.
            spars[0].Value = Options ?? string.Empty;
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            DataTable dt = da.ExecuteQueryDataTable(cs);
            // When no row is found, the result is "". Otherwise the first row's value is returned
            // trimmed.
            if (dt == null || dt.Rows.Count == 0) return "";
            return dt.Rows[0][0].ToString().Trim();
        }

        /// <summary>
        /// 会员不参与优惠时，零售价为什么？true零售价，false会员价
        /// </summary>
        /// <returns></returns>
        public static bool UseRetailPriceWhenVipNotDiscount()
        {
            // The option's text goes through ConvertService.ConvertToBool. A missing option
            // reaches it as an empty string.
            return ConvertService.ConvertToBool(GetOptions("UseRetailPriceWhenVipNotDiscount"));
        }

        /// <summary>
        /// 取得余额折扣点
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="decimal"/></returns>
        public static decimal GetBalanceDiscount(string spromoID)
        {
            DataAccess da = new DataAccess();
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT BalanceDiscount FROM SPromoEx");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // Reads BalanceDiscount from the rule's header row, on a new DataAccess rather than
            // the caller's. ExecSPromoEx writes the value into content lines that still hold 1.
            return ConvertService.ConvertToDecimal(da.ExecuteScalar(cs));
        }

        /// <summary>
        /// 检验是否活动中的价格以调价灵活型为准
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <returns>返回<see cref="bool"/></returns>
        public static bool CheckDpPriceType(string spromoID)
        {
            DataAccess da = new DataAccess();
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT COUNT(0) FROM SPromoExProp");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND Name=@Name AND Value=@Value");
            IDataParameter[] spars = new IDataParameter[3];
            spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = da.AddParameter("@Name", DataAccess.DataType.String);
            spars[1].Value = DpPriceTypePropName;
            spars[2] = da.AddParameter("@Value", DataAccess.DataType.String);
            spars[2].Value = "1";
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            // At least one PriceType row with Value '1' makes this true, so a duplicated row still
            // counts as set.
            return ConvertService.ConvertToInt(da.ExecuteScalar(cs)) >= 1;
        }

        /// <summary>
        /// 将活动中的数值按确定的类型转换
        /// </summary>
        /// <param name="type">类型编号</param>
        /// <param name="d">数值</param>
        /// <returns>返回<see cref="decimal"/></returns>
        public static decimal ToDecimal(int type, decimal d)
        {
            // Applies one of six rounding modes to an amount or price. Any other type, including
            // the -1 that ExecSPromoEx passes in its reset pass, returns the value unchanged.
            decimal ret = d;
            switch (type)
            {
                // Two decimal places, with halves away from zero: 12.345 gives 12.35 and -12.345
                // gives -12.35.
                case 0://四舍五入
                    ret = Math.Round(d, 2, MidpointRounding.AwayFromZero);
                    break;
                case 1://抹零
                    // Floor goes toward negative infinity: 12.99 gives 12 and -0.5 gives -1.
                    ret = Math.Floor(d);
                    break;
                case 2://四舍五入到角
                    // Adding or subtracting 0.5 and then casting to int, which truncates toward
                    // zero, rounds to a whole number with halves away from zero. 12.49 gives 12,
                    // 12.5 gives 13 and -12.5 gives -13.
                    if (d >= 0)
                    {
                        ret = (int)(d + 0.5M);
                    }
                    else
                    {
                        ret = (int)(d - 0.5M);
                    }
                    break;
                case 3://元进位
                    // Ceiling goes toward positive infinity: 12.01 gives 13 and -12.5 gives -12.
                    ret = Math.Ceiling(d);
                    break;
                case 4://角进位
                    // Rounds up to one decimal place: 12.31 gives 12.4, while 12.30 stays 12.3.
                    ret = Math.Ceiling(d * 10) / 10;
                    break;
                case 5://角抹除
                    // Rounds down to one decimal place: 12.39 gives 12.3 and -12.31 gives -12.4.
                    ret = Math.Floor(d * 10) / 10;
                    break;
                default:
                    ret = d;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 检验内容商品
        /// </summary>
        /// <param name="da">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="tmpDetail">销售单表</param>
        /// <param name="where">关系</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckContentGoods(DataAccess da, string spromoID, string tmpDetail, string where)
        {
            // An empty filter means the rule covers all goods, so the check passes without
            // touching the database.
            if (string.IsNullOrEmpty(where)) return true;
            bool manual = da.ManualConnection;
            try
            {
                StringBuilder sbSQL = new StringBuilder();
                // Each ';'-separated piece is one group clause that must match some item in the
                // sale. The semicolons are the ones GetGoodsContentWhere writes between groups
                // when the group type is not 1. An OR-joined filter has no separator and runs as
                // one count.
                foreach (string s in where.Split(';'))
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                    sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND ({1})",
                        tmpDetail, s);
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.CommandType = System.Data.CommandType.Text;
                    // The first piece with no matching item ends the check with false. Items are
                    // counted whatever their lSale.
                    if (ConvertService.ConvertToInt(da.ExecuteScalar(cs)) <= 0)
                        return false;
                }
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    da.Close();
                    da.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 检验条件商品
        /// </summary>
        /// <param name="da">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="tmpDetail">销售单表</param>
        /// <param name="where">关系</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckConditionGoods(DataAccess da, string spromoID, string tmpDetail, string where)
        {
            // An empty filter means all goods and passes at once.
            if (string.IsNullOrEmpty(where)) return true;
            bool manual = da.ManualConnection;
            try
            {
                da.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                // Pieces split on ';' are the separate groups GetGoodsConditionWhere joins that
                // way when the group type is not 1. Each must be matched by at least one item in
                // the sale, and the items may differ per group.
                foreach (string s in where.Split(';'))
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                    sbSQL.AppendFormat("WHERE EXISTS (SELECT * FROM [{0}] ggg WHERE g.Goods_No=ggg.[GoodsID]) AND ({1})",
                        tmpDetail, s);
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.CommandType = System.Data.CommandType.Text;
                    // Stops at the first group clause with no matching item, so later pieces are
                    // not queried.
                    if (ConvertService.ConvertToInt(da.ExecuteScalar(cs)) <= 0)
                        return false;
                }
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    da.Close();
                    da.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// 检验客户
        /// </summary>
        /// <param name="da">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="customerID"></param>
        /// <param name="where">关系</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckCustomer(DataAccess da, string spromoID, string customerID, string where)
        {
            // An empty filter means all customers and passes without a query.
            if (string.IsNullOrEmpty(where)) return true;
            bool manual = da.ManualConnection;
            try
            {
                da.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                sbSQL.AppendLine("SELECT COUNT(0) FROM Customer ct");
                sbSQL.AppendLine("WHERE Customer_ID=@CustomerID");
                // The stored text is an OR of parenthesised group clauses that refer to the
                // customer through the ct alias. The count is over the single Customer_ID row, so
                // the result is true only when that customer exists and matches at least one
                // group.
                sbSQL.AppendFormat("AND ({0})", where);
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@CustomerID", DataAccess.DataType.String);
                spars[0].Value = customerID;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                return ConvertService.ConvertToInt(da.ExecuteScalar(cs)) >= 1;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manual)
                {
                    da.Close();
                    da.ManualConnection = false;
                }
            }
        }

        /// <summary>
        /// Returns the SPromoExWhere rows for a rule. SetWhere writes at most one row per rule by
        /// updating an existing one, and GetSPromoExList reads only the first. An empty result
        /// means the filters have not been built yet.
        /// </summary>
        public static DataTable GetWhere(string spromoID)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("SELECT * FROM SPromoExWhere");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
            DataAccess da = new DataAccess();
            IDataParameter[] spars = new IDataParameter[1];
            spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            return da.ExecuteQueryDataTable(cs);
        }

        /// <summary>
        /// Inserts the rule's three filter texts, or overwrites them when a row already exists, so
        /// repeated calls leave one row per rule.
        /// </summary>
        public static void SetWhere(string spromoID, string customerWhere, string goodsConditionWhere, string goodsContentWhere)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("IF EXISTS(SELECT * FROM SPromoExWhere WHERE SPromoID=@SPromoID)");
            sbSQL.AppendLine("UPDATE SPromoExWhere");
            sbSQL.AppendLine("SET CustomerWhere=@cw,GoodsConditionWhere=@gcdw,GoodsContentWhere=@gctw");
            sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
            sbSQL.AppendLine("ELSE");
            sbSQL.AppendLine("INSERT INTO SPromoExWhere(SPromoID,CustomerWhere,GoodsConditionWhere,GoodsContentWhere)");
            sbSQL.AppendLine("VALUES(@SPromoID,@cw,@gcdw,@gctw)");
            DataAccess da = new DataAccess();
            IDataParameter[] spars = new IDataParameter[4];
            spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
            spars[0].Value = spromoID;
            spars[1] = da.AddParameter("@cw", DataAccess.DataType.String);
            spars[1].Value = customerWhere;
            spars[2] = da.AddParameter("@gcdw", DataAccess.DataType.String);
            spars[2].Value = goodsConditionWhere;
            spars[3] = da.AddParameter("@gctw", DataAccess.DataType.String);
            spars[3].Value = goodsContentWhere;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.Parameters = spars;
            cs.CommandType = System.Data.CommandType.Text;
            da.ExecuteNonQuery(cs);
        }


        /// <summary>
        /// Builds the stored customer filter. Within a group every field must match one of the
        /// group's values for that field (AND). Groups are alternatives (OR). The alias ct must be the Customer
        /// table in the query that runs it. An empty string means all customers.
        /// </summary>
        public static string GetCustomerWhere(string spromoID)
        {
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                if (ExistsAllCustomer(da, spromoID)) return string.Empty;
                // Single quotes are doubled because the ID is written into the filter text as a
                // string literal rather than passed as a parameter. A null ID becomes an empty
                // string.
                string spromoIDText = (spromoID ?? string.Empty).Replace("'", "''");
                StringBuilder sbSQL = new StringBuilder();
                DataTable dt = null;
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT DISTINCT GroupID FROM [SPromoExCustomer]");
                sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                spars[0].Value = spromoID;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                dt = da.ExecuteQueryDataTable(cs);
                StringBuilder sbGroupCus = new StringBuilder();
                foreach (DataRow dr in dt.Rows)
                {
                    StringBuilder sbItem = new StringBuilder();
                    int gID = ConvertService.ConvertToInt(dr[0]);
                    DataTable dtFields = null;
                    sbSQL.Length = 0;
                    // The stored filter text does not copy the values. It embeds SPromoID, GroupID
                    // and FieldName and looks Value up in SPromoExCustomer when the text runs.
                    sbSQL.AppendLine("SELECT DISTINCT FieldName FROM [SPromoExCustomer]");
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND GroupID=@GroupID");
                    spars = new IDataParameter[2];
                    spars[0] = da.AddParameter("@GroupID", DataAccess.DataType.Int);
                    spars[0].Value = gID;
                    spars[1] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[1].Value = spromoID;
                    cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dtFields = da.ExecuteQueryDataTable(cs);
                    foreach (DataRow dr1 in dtFields.Rows)
                    {
                        string field = ConvertService.ConvertToString(dr1[0]);
                        // Each field adds 'AND EXISTS(SELECT * FROM [SPromoExCustomer] WHERE
                        // SPromoID='…' AND GroupID=n AND FieldName='…' AND Value=[ct].[field])'.
                        // The field name is quoted as a literal in one place and bracketed as a
                        // column in the other.
                        sbItem.AppendLine("AND EXISTS(SELECT * FROM [SPromoExCustomer]");
                        sbItem.AppendFormat("WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'\n", spromoIDText, gID, field.Replace("'", "''"));
                        sbItem.AppendFormat("AND Value=[{0}].[{1}])\n", SPromoEx.CustomerAlias, field);
                    }
                    if (sbItem.Length >= 1)
                    {
                        // Remove(0,3) drops the first 'AND', and each group is appended as 'OR
                        // (…)'.
                        sbGroupCus.AppendFormat("OR ({0})", sbItem.Remove(0, 3));
                    }
                }

                if (sbGroupCus.Length >= 1)
                {
                    // Remove(0,2) drops the leading 'OR', leaving ' (g1)OR (g2)'. A rule with no
                    // groups returns an empty string, which CheckCustomer treats as all customers.
                    sbGroupCus = sbGroupCus.Remove(0, 2);
                }
                return sbGroupCus.ToString();

            }
            catch
            {
                throw;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        public static string GetGoodsConditionWhere(string spromoID)
        {
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                // A rule without condition-goods rows gets an empty filter, which means all goods.
                if (ExistsAllGoods(da, spromoID, true)) return string.Empty;
                string spromoIDText = (spromoID ?? string.Empty).Replace("'", "''");
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmpWheres = new List<string>();
                // The group type decides how the groups are joined: with OR in one clause for type
                // 1, or as ';'-separated pieces for any other value.
                int groupType = GetGroupType(da, spromoID, true);
                DataTable dt = null;
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT DISTINCT GroupID FROM [SPromoExGoodsCondition]");
                sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                spars[0].Value = spromoID;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                dt = da.ExecuteQueryDataTable(cs);
                foreach (DataRow dr in dt.Rows)
                {
                    StringBuilder sbItem = new StringBuilder();
                    int gID = ConvertService.ConvertToInt(dr[0]);
                    DataTable dtFields = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT DISTINCT FieldName FROM [SPromoExGoodsCondition]");
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND GroupID=@GroupID");
                    spars = new IDataParameter[2];
                    spars[0] = da.AddParameter("@GroupID", DataAccess.DataType.Int);
                    spars[0].Value = gID;
                    spars[1] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[1].Value = spromoID;
                    cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dtFields = da.ExecuteQueryDataTable(cs);
                    foreach (DataRow dr1 in dtFields.Rows)
                    {
                        string field = ConvertService.ConvertToString(dr1[0]);
                        sbItem.AppendLine("AND EXISTS(SELECT * FROM [SPromoExGoodsCondition]");
                        sbItem.AppendFormat("WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'\n", spromoIDText, gID, field.Replace("'", "''"));
                        sbItem.AppendFormat("AND Value=[{0}].[{1}])\n", //s该处条件只有销售商品才有持续性，故取销售商品
                            SPromoEx.GoodsAlias, field);
                    }
                    if (sbItem.Length >= 1)
                    {
                        tmpWheres.Add(sbItem.Remove(0, 3).ToString());
                    }
                }

                StringBuilder sbWhere = new StringBuilder();
                // Type 1: 'OR (g1)\nOR (g2)\n' loses its first 'OR ', giving '(g1)\nOR (g2)\n',
                // one clause that any single item can satisfy.
                if (groupType == 1)
                {
                    foreach (string s in tmpWheres)
                    {
                        sbWhere.AppendFormat("OR ({0})\n", s);
                    }

                    if (sbWhere.Length >= 1)
                    {
                        sbWhere = sbWhere.Remove(0, 3);
                    }
                }
                else
                {
                    // Other types: the groups are joined with ';', giving 'g1;g2'.
                    // CheckConditionGoods splits on ';' and needs each piece to be matched
                    // separately.
                    foreach (string s in tmpWheres)
                    {
                        sbWhere.AppendFormat(";{0}", s);
                    }
                    if (sbWhere.Length >= 1)
                    {
                        sbWhere = sbWhere.Remove(0, 1);
                    }
                }
                return sbWhere.ToString();
            }
            catch
            {
                throw;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        public static string GetGoodsContentWhere(string spromoID)
        {
            DataAccess da = new DataAccess();
            try
            {
                da.ManualConnection = true;
                // A rule without content-goods rows gets an empty filter, which means all goods.
                if (ExistsAllGoods(da, spromoID, false)) return string.Empty;
                string spromoIDText = (spromoID ?? string.Empty).Replace("'", "''");
                List<string> tmpWheres = new List<string>();
                // GoodsContentGroupType decides the join: OR for 1, ';' pieces otherwise.
                int groupType = GetGroupType(da, spromoID, false);
                StringBuilder sbSQL = new StringBuilder();
                DataTable dt = null;
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT DISTINCT GroupID FROM [SPromoExGoodsContent]");
                sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                IDataParameter[] spars = new IDataParameter[1];
                spars[0] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                spars[0].Value = spromoID;
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sbSQL.ToString();
                cs.Parameters = spars;
                cs.CommandType = System.Data.CommandType.Text;
                dt = da.ExecuteQueryDataTable(cs);
                foreach (DataRow dr in dt.Rows)
                {
                    StringBuilder sbItem = new StringBuilder();
                    int gID = ConvertService.ConvertToInt(dr[0]);
                    DataTable dtFields = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT DISTINCT FieldName FROM [SPromoExGoodsContent]");
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID AND GroupID=@GroupID");
                    spars = new IDataParameter[2];
                    spars[0] = da.AddParameter("@GroupID", DataAccess.DataType.Int);
                    spars[0].Value = gID;
                    spars[1] = da.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[1].Value = spromoID;
                    cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dtFields = da.ExecuteQueryDataTable(cs);
                    foreach (DataRow dr1 in dtFields.Rows)
                    {
                        string field = ConvertService.ConvertToString(dr1[0]);
                        sbItem.AppendLine("AND EXISTS(SELECT * FROM [SPromoExGoodsContent]");
                        sbItem.AppendFormat("WHERE SPromoID='{0}' AND GroupID={1} AND FieldName='{2}'\n", spromoIDText, gID, field.Replace("'", "''"));
                        // As in the other builders, the text looks values up in
                        // SPromoExGoodsContent when it runs and compares them with the item's
                        // column through the g alias.
                        sbItem.AppendFormat("AND Value=[{0}].[{1}])\n", SPromoEx.GoodsAlias, field);
                    }
                    if (sbItem.Length >= 1)
                    {
                        tmpWheres.Add(sbItem.Remove(0, 3).ToString());
                    }
                }

                StringBuilder sbWhere = new StringBuilder();
                // Type 1 produces one OR-joined clause, so any group matched by any item suffices.
                if (groupType == 1)
                {
                    foreach (string s in tmpWheres)
                    {
                        sbWhere.AppendFormat("OR ({0})\n", s);
                    }

                    if (sbWhere.Length >= 1)
                    {
                        sbWhere = sbWhere.Remove(0, 3);
                    }
                }
                else
                {
                    // Other types produce ';'-separated group clauses. The leading ';' is removed
                    // below, and CheckContentGoods tests each piece on its own.
                    foreach (string s in tmpWheres)
                    {
                        sbWhere.AppendFormat(";{0}", s);
                    }
                    if (sbWhere.Length >= 1)
                    {
                        sbWhere = sbWhere.Remove(0, 1);
                    }
                }
                return sbWhere.ToString();
            }
            catch
            {
                throw;
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }
        }

        /// <summary>
        /// 检查购买满X件的条件
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="goodsNo">商品编码</param>
        /// <param name="groupID">当满足条件时，返回的条件组ID</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckConditionGoods(DataAccess dataAccess, string spromoID, string goodsNo, ref int groupID)
        {
            // Tests one item against the rule's condition groups and reports the first group it
            // satisfies. Unlike the other helpers, the finally block closes the connection and
            // clears ManualConnection whatever the caller had set, so the caller's session does
            // not stay open after this returns.
            try
            {
                // groupID is reset to 0 on entry, so it stays 0 when no group matches or the rule
                // has no condition rows.
                groupID = 0;
                dataAccess.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmps = new List<string>();
                bool ret = false;
                // A rule with no condition-goods rows returns false here, whereas the sale-level
                // CheckConditionGoods treats the same rule as covering all goods.
                if (!ExistsGoodsRecord(dataAccess, spromoID, true)) return false;
                if (!ret)
                {
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsCondition", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field); //g查找商品是否为符合的条件
                            sbSQL.AppendLine();

                        }
                        // Each group is tested on its own against the single item, with all of the
                        // group's field tests joined by AND.
                        if (sbItem.Length >= 1)
                        {
                            sbItem = sbItem.Remove(0, 3);

                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            sbSQL.AppendFormat("WHERE g.Goods_No=@Goods_No AND ({0})",
                                sbItem);
                            spars = new IDataParameter[1];
                            spars[0] = dataAccess.AddParameter("@Goods_No", DataAccess.DataType.String);
                            spars[0].Value = goodsNo;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            cs.Parameters = spars;
                            // The first group that matches, in the order the DISTINCT GroupID
                            // query returned the groups, sets groupID and ends the search. The
                            // temporary tables are then dropped.
                            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1)
                            {
                                ret = true;
                                groupID = gID;
                                break;
                            }
                        }
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }

                return ret;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Always closes the connection and turns manual mode off, even when the caller had
                // it on.
                dataAccess.Close();
                dataAccess.ManualConnection = false;
            }
        }

        /// <summary>
        /// 检查赠送商品的规则
        /// </summary>
        /// <param name="dataAccess">数据库操作实例</param>
        /// <param name="spromoID">规则ID</param>
        /// <param name="goodsNo">商品编码</param>
        /// <param name="groupID">当满足条件时，返回的条件组ID</param>
        /// <returns>返回<see cref="bool"/>----true:符合，false:不符合</returns>
        public static bool CheckContentGoods(DataAccess dataAccess, string spromoID, string goodsNo, ref int groupID)
        {
            // Tests one item against the rule's content groups and reports the first group it
            // satisfies. Like its condition counterpart, it always closes the connection and
            // clears ManualConnection when it finishes.
            try
            {
                groupID = 0;
                dataAccess.ManualConnection = true;
                StringBuilder sbSQL = new StringBuilder();
                List<string> tmps = new List<string>();
                bool ret = false;
                // No content-goods rows returns false and leaves groupID at 0, unlike the
                // sale-level check, where no rows means all goods.
                if (!ExistsGoodsRecord(dataAccess, spromoID, false)) return false;
                if (!ret)
                {
                    string tmp = "##" + Guid.NewGuid().ToString("N");
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT * INTO [{0}] FROM SPromoExGoodsContent", tmp);
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("WHERE SPromoID=@SPromoID");
                    IDataParameter[] spars = new IDataParameter[1];
                    spars[0] = dataAccess.AddParameter("@SPromoID", DataAccess.DataType.String);
                    spars[0].Value = spromoID;
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = sbSQL.ToString();
                    cs.Parameters = spars;
                    cs.CommandType = System.Data.CommandType.Text;
                    dataAccess.ExecuteNonQuery(cs);
                    tmps.Add(tmp);

                    DataTable dt = null;
                    sbSQL.Length = 0;
                    sbSQL.AppendFormat("SELECT DISTINCT GroupID FROM [{0}]", tmp);
                    dt = dataAccess.ExecuteQueryDataTable(sbSQL.ToString());
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder sbItem = new StringBuilder();
                        int gID = ConvertService.ConvertToInt(dr[0]);
                        DataTable dtFields = null;
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("SELECT DISTINCT FieldName FROM [{0}]", tmp);
                        sbSQL.AppendLine();
                        sbSQL.AppendLine("WHERE GroupID=@GroupID");
                        spars = new IDataParameter[1];
                        spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                        spars[0].Value = gID;
                        cs = new DataAccess.CommandStruct();
                        cs.CommandText = sbSQL.ToString();
                        cs.Parameters = spars;
                        cs.CommandType = System.Data.CommandType.Text;
                        dtFields = dataAccess.ExecuteQueryDataTable(cs);
                        foreach (DataRow dr1 in dtFields.Rows)
                        {
                            string field = ConvertService.ConvertToString(dr1[0]);
                            string tmpField = "##" + Guid.NewGuid().ToString("N");
                            sbSQL.Length = 0;
                            sbSQL.AppendFormat("SELECT Value INTO [{0}] FROM [{1}]", tmpField, tmp);
                            sbSQL.AppendLine("WHERE GroupID=@GroupID AND FieldName=@FieldName");
                            spars = new IDataParameter[2];
                            spars[0] = dataAccess.AddParameter("@GroupID", DataAccess.DataType.Int);
                            spars[0].Value = gID;
                            spars[1] = dataAccess.AddParameter("@FieldName", DataAccess.DataType.String);
                            spars[1].Value = field;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.Parameters = spars;
                            cs.CommandType = System.Data.CommandType.Text;
                            dataAccess.ExecuteNonQuery(cs);
                            tmps.Add(tmpField);
                            sbItem.AppendFormat("AND EXISTS(SELECT * FROM [{0}] WHERE Value=[{1}].[{2}])",
                            tmpField, SPromoEx.GoodsAlias, field); //g查找商品是否为符合的条件
                            sbSQL.AppendLine();

                        }
                        if (sbItem.Length >= 1)
                        {
                            sbItem = sbItem.Remove(0, 3);

                            sbSQL.Length = 0;
                            sbSQL.AppendLine("SELECT COUNT(0) FROM Goods g");
                            sbSQL.AppendFormat("WHERE g.Goods_No=@Goods_No AND ({0})",
                                sbItem);
                            spars = new IDataParameter[1];
                            spars[0] = dataAccess.AddParameter("@Goods_No", DataAccess.DataType.String);
                            spars[0].Value = goodsNo;
                            cs = new DataAccess.CommandStruct();
                            cs.CommandText = sbSQL.ToString();
                            cs.CommandType = System.Data.CommandType.Text;
                            cs.Parameters = spars;
                            // The first content group matched by the item, in the order the groups
                            // were read, is returned through groupID and stops the search.
                            if (ConvertService.ConvertToInt(dataAccess.ExecuteScalar(cs)) >= 1)
                            {
                                ret = true;
                                groupID = gID;
                                break;
                            }
                        }
                    }
                    foreach (string s in tmps)
                    {
                        sbSQL.Length = 0;
                        sbSQL.AppendFormat("DROP TABLE [{0}]", s);
                        dataAccess.ExecuteNonQuery(sbSQL.ToString());
                    }
                }

                return ret;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The connection is closed and manual mode cleared whatever mode the caller had
                // set.
                dataAccess.Close();
                dataAccess.ManualConnection = false;
            }
        }

    }
}
