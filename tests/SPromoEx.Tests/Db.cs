using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using Xunit;

// Every test works on the one database of stubs/with-db.sh, and GetSPromoExList reads all rules.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvitec.Business.SPromoEx.Tests
{
    /// <summary>
    /// Writes the rows a test needs into the MariaDB stand-in, and builds sales.
    /// </summary>
    static class Db
    {
        public static void Sql(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("SPROMOEX_DB")))
            {
                connection.Open();
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Inserts one row of values, in the table's column order.</summary>
        public static void Row(string table, params object[] values)
        {
            string[] names = new string[values.Length];
            for (int i = 0; i < values.Length; i++) names[i] = "@p" + i;
            Sql(string.Format("INSERT INTO {0} VALUES({1})", table, string.Join(",", names)), values);
        }

        /// <summary>A posted rule of the given type, valid from one date up to another.</summary>
        public static void Rule(string id, int type, DateTime from, DateTime to, decimal balanceDiscount = 1M, int posted = 1, int cancel = 0)
        {
            Sql("INSERT IGNORE INTO SPromoExType VALUES(@p0,@p1)", type, "Type" + type);
            Row("SPromoEx", id, id, type, "", "", cancel, posted, from, to, balanceDiscount);
        }

        public static void Prop(string id, string name, string value)
        {
            Row("SPromoExProp", id, name, value);
        }

        /// <summary>The SPromoID of each listed rule.</summary>
        public static List<string> IDs(DataTable list)
        {
            List<string> ids = new List<string>();
            foreach (DataRow dr in list.Rows) ids.Add((string)dr["SPromoID"]);
            return ids;
        }

        /// <summary>An empty sale, in the caller's columns.</summary>
        public static DataTable Sale()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("GoodsID", typeof(string));
            dt.Columns.Add("lSale", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            dt.Columns.Add("RetailPrice", typeof(decimal));
            dt.Columns.Add("RetailPriceUP", typeof(decimal));
            dt.Columns.Add("Discount", typeof(decimal));
            dt.Columns.Add("Amount", typeof(decimal));
            return dt;
        }

        /// <summary>Adds a line at full price.</summary>
        public static DataRow Line(DataTable sale, string goodsID, string lSale, int quantity, decimal retailPrice)
        {
            return sale.Rows.Add(goodsID, lSale, quantity, retailPrice, retailPrice, 1M, quantity * retailPrice);
        }
    }
}
