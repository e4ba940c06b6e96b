using System;
using System.Data;
using Torvoza.Core;

namespace Dorvitec.Business
{
    /// <summary>
    /// 会员N折购：会员购买内容商品按N折计算，N为规则属性Discount
    /// </summary>
    public class SPromoEx16 : ISPromoEx
    {
        /// <summary>
        /// 规则中折扣属性的名称
        /// </summary>
        private const string DiscountPropName = "Discount";

        /// <summary>
        /// 执行会员N折购
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="ds">数据表Detail销售单（已标记_IsContent），TokenCoil券</param>
        /// <param name="vip">会员编号</param>
        /// <param name="discountAmount">折扣金额</param>
        /// <returns>返回<see cref="DataSet"/></returns>
        public DataSet ExecSPromoEx(String spromoID, DataSet ds, String vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount)
        {
            discountAmount = 0.00M;
            // Only members buy at N折. The discount is always taken from the retail price, so
            // running the rule again gives the same lines.
            if (string.IsNullOrEmpty(vip)) return ds;
            decimal discount = ConvertService.ConvertToDecimal(SPromoEx.SPromoEx.GetPropValue(spromoID, DiscountPropName));
            foreach (DataRow dr in ds.Tables["Detail"].Rows)
            {
                if (ConvertService.ConvertToInt(dr["_IsContent"]) != 1) continue;
                decimal oldAmount = ConvertService.ConvertToDecimal(dr["Amount"]);
                dr["Discount"] = discount;
                SPromoEx.SPromoEx.CalByDiscount(dr, discountDigit, discountPriceType);
                dr["lSale"] = "促销";
                discountAmount += oldAmount - ConvertService.ConvertToDecimal(dr["Amount"]);
            }
            return ds;
        }

        /// <summary>
        /// 会员且销售单中有内容商品时符合
        /// </summary>
        /// <param name="spromoID">规则ID</param>
        /// <param name="dtDetail">销售单（已标记_IsContent）</param>
        /// <param name="vip">会员编号</param>
        /// <returns>返回<see cref="bool"/>-true:符合，false:不符合</returns>
        public bool CheckSPromoEx(String spromoID, DataTable dtDetail, String vip)
        {
            if (string.IsNullOrEmpty(vip)) return false;
            foreach (DataRow dr in dtDetail.Rows)
            {
                if (ConvertService.ConvertToInt(dr["_IsContent"]) == 1) return true;
            }
            return false;
        }
    }
}
