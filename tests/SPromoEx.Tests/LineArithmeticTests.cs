/*
 * Tests of the arithmetic SPromoEx applies to one sale line. They cover ToDecimal's rounding types
 * and CalByAmount, CalByDiscountPrice and CalByDiscount, each of which takes one of Amount,
 * RetailPriceUP or Discount as given and derives the other two, rounding as it goes.
 */
using System.Data;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class LineArithmeticTests
    {
        /// <summary>
        /// Read from the cases: type 0 rounds to cents with halves away from zero (12.345 to
        /// 12.35), and type 1 turns -1.2 into -2. Type 2 rounds halves away from zero to whole
        /// numbers, type 3 rounds up to whole, type 4 up to tenths, type 5 down to tenths, and -1
        /// leaves the value.
        /// </summary>
        [Theory]
        [InlineData(0, 12.345, 12.35)]
        [InlineData(1, -1.2, -2)]
        [InlineData(2, 12.5, 13)]
        [InlineData(2, -12.5, -13)]
        [InlineData(3, 12.01, 13)]
        [InlineData(4, 12.31, 12.4)]
        [InlineData(5, 12.39, 12.3)]
        [InlineData(-1, 12.345, 12.345)]
        public void ToDecimalRoundsByType(int type, double value, double expected)
        {
            Assert.Equal((decimal)expected, SPromoEx.ToDecimal(type, (decimal)value));
        }

        [Fact]
        public void CalByAmountDerivesPriceAndDiscountFromTheAmount()
        {
            DataTable sale = Db.Sale();
            DataRow dr = Db.Line(sale, "A", "销售", 3, 5M);
            dr["Amount"] = 10.00M;
            // 10.00 over 3 pieces gives 3.33 each. The Amount is then rebuilt as 3 × 3.33 = 9.99,
            // and the Discount is 3.33 / 5 = 0.666, rounded to 0.67.
            SPromoEx.CalByAmount(dr, 2, 0);
            Assert.Equal(3.33M, dr["RetailPriceUP"]);
            Assert.Equal(9.99M, dr["Amount"]);
            Assert.Equal(0.67M, dr["Discount"]);

            dr = Db.Line(sale, "B", "销售", 0, 0M);
            dr["Amount"] = 10.00M;
            // With zero quantity and zero price every derived value is 0 instead of a division
            // error.
            SPromoEx.CalByAmount(dr, 2, 0);
            Assert.Equal(0M, dr["RetailPriceUP"]);
            Assert.Equal(0M, dr["Amount"]);
            Assert.Equal(0M, dr["Discount"]);
        }

        [Fact]
        public void CalByDiscountPriceDerivesAmountAndDiscountFromThePrice()
        {
            DataTable sale = Db.Sale();
            DataRow dr = Db.Line(sale, "A", "销售", 3, 10M);
            dr["RetailPriceUP"] = 8.456M;
            // 8.456 is rounded to 8.46 first. So the Amount is 3 × 8.46 = 25.38, and the Discount
            // is 8.46 / 10 = 0.846, rounded to 0.85.
            SPromoEx.CalByDiscountPrice(dr, 2, 0);
            Assert.Equal(8.46M, dr["RetailPriceUP"]);
            Assert.Equal(25.38M, dr["Amount"]);
            Assert.Equal(0.85M, dr["Discount"]);

            dr = Db.Line(sale, "B", "销售", 2, 0M);
            dr["RetailPriceUP"] = 4M;
            SPromoEx.CalByDiscountPrice(dr, 2, 0);
            Assert.Equal(4M, dr["RetailPriceUP"]);
            Assert.Equal(8M, dr["Amount"]);
            Assert.Equal(0M, dr["Discount"]);
        }

        [Fact]
        public void CalByDiscountDerivesPriceAndAmountFromTheDiscount()
        {
            DataTable sale = Db.Sale();
            DataRow dr = Db.Line(sale, "A", "销售", 2, 20M);
            dr["Discount"] = 0.855M;
            // The Discount 0.855 rounds to 0.86, giving a price of 20 × 0.86 = 17.20 and an Amount
            // of 2 × 17.20 = 34.40.
            SPromoEx.CalByDiscount(dr, 2, 0);
            Assert.Equal(0.86M, dr["Discount"]);
            Assert.Equal(17.20M, dr["RetailPriceUP"]);
            Assert.Equal(34.40M, dr["Amount"]);

            dr = Db.Line(sale, "B", "销售", 2, 0M);
            dr["Discount"] = 0.5M;
            SPromoEx.CalByDiscount(dr, 2, 0);
            Assert.Equal(0M, dr["RetailPriceUP"]);
            Assert.Equal(0M, dr["Amount"]);
        }
    }
}
