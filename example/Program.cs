/*
 * Builds a three-line sale detail table, passes it with a member number and a customer ID to
 * SPromoEx.GetSPromoExList for the current time, and prints each listed rule. It then hands that
 * same list and the same detail table to SPromoEx.ExecSPromoEx. So the listing call must come
 * first. The result is printed from the Detail table of the returned DataSet, with the total
 * discount from the out parameter.
 */
using System;
using System.Data;
using Dorvitec.Business.SPromoEx;

namespace Example
{
    /// <summary>
    /// Lists the promotions that apply to a sale of three lines and applies them.
    /// Usage: Example.exe [member number [customer]]; an empty member number lists none.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so the Chinese lSale values print as text and no
            // mark leads the output.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string vip = args.Length > 0 ? args[0] : "V0001";
            string customerID = args.Length > 1 ? args[1] : "C001";

            DataTable detail = new DataTable();
            detail.Columns.Add("GoodsID", typeof(string));
            detail.Columns.Add("lSale", typeof(string));
            detail.Columns.Add("Quantity", typeof(int));
            detail.Columns.Add("RetailPrice", typeof(decimal));
            detail.Columns.Add("RetailPriceUP", typeof(decimal));
            detail.Columns.Add("Discount", typeof(decimal));
            detail.Columns.Add("Amount", typeof(decimal));
            // Each Amount is Quantity times RetailPriceUP times Discount: 2 × 10.00 × 1 = 20.00
            // here, and 3 × 6.50 = 19.50 on the third line.
            detail.Rows.Add("G001", "销售", 2, 10.00M, 10.00M, 1M, 20.00M);
            detail.Rows.Add("G002", "销售", 1, 25.00M, 25.00M, 1M, 25.00M);
            detail.Rows.Add("G003", "销售", 3, 6.50M, 6.50M, 1M, 19.50M);

            DataTable list = SPromoEx.GetSPromoExList(DateTime.Now, customerID, detail, vip);
            Console.WriteLine("Member '{0}', customer {1}: {2} promotion(s)", vip, customerID, list.Rows.Count);
            foreach (DataRow dr in list.Rows)
            {
                // SPromoID, SPromoTypeID, SPromoType and Description are the columns of the list
                // that this program reads.
                Console.WriteLine("  {0} type {1} {2}: {3}", dr["SPromoID"], dr["SPromoTypeID"], dr["SPromoType"], dr["Description"]);
            }

            decimal discount;
            // The tests expect ExecSPromoEx to work on a copy, leaving detail as it was, and to
            // set discount to the fall in value against retail price.
            DataSet ds = SPromoEx.ExecSPromoEx(list, detail, vip, 2, 0, out discount);
            Console.WriteLine("GoodsID lSale Quantity RetailPrice RetailPriceUP Discount  Amount");
            foreach (DataRow dr in ds.Tables["Detail"].Rows)
            {
                Console.WriteLine("{0,-7} {1,-5} {2,8} {3,11:0.00} {4,13:0.00} {5,8:0.00} {6,7:0.00}",
                    dr["GoodsID"], dr["lSale"], dr["Quantity"], dr["RetailPrice"], dr["RetailPriceUP"], dr["Discount"], dr["Amount"]);
            }
            Console.WriteLine("Discount: {0:0.00}", discount);
        }
    }
}
