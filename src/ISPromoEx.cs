using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

namespace Dorvitec.Business
{
    /// <summary>
    /// Contract for a promotion engine that can run a promotion against a sales dataset and test
    /// whether the promotion applies to given detail lines.
    /// </summary>
    public interface ISPromoEx
    {
        // ************************************************************
        /// <summary>
        /// Method to execute SPromoEx
        /// </summary>
        /// <param name="spromoID">SPromoEx ID to be executed</param>
        /// <param name="vip">Member number</param>
        System.Data.DataSet ExecSPromoEx(String spromoID, System.Data.DataSet ds, String vip, bool loopExec, int discountDigit, int discountPriceType, out decimal discountAmount);
        /// <summary>
        /// Only reports whether the promotion applies, without returning a discount amount.
        /// </summary>
        bool CheckSPromoEx(String spromoID, DataTable dtDetail, String vip);
    }
}
