/*
 * Checks which rules GetSPromoExList returns for one customer on one Wednesday, called without
 * sale lines, first with a member number and then with none. Each excluded ID differs from L1 by
 * one property, row or argument, so each isolates one reason for leaving a rule out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace Dorvitec.Business.SPromoEx.Tests
{
    public class PromotionListTests
    {
        /// <summary>A rule of type 1, valid in March 2026, with the given date type.</summary>
        static void Rule(string id, string spDateType, int type = 1, int posted = 1, int cancel = 0)
        {
            Db.Rule(id, type, new DateTime(2026, 3, 1), new DateTime(2026, 4, 1), 1M, posted, cancel);
            Db.Prop(id, "SpDateType", spDateType);
        }

        [Fact]
        public void ACustomersPromotionsForADate()
        {
            DateTime wednesday = new DateTime(2026, 3, 4);
            Db.Row("Customer", "LC1", "LA");
            Rule("L1", "1");
            Rule("LUnposted", "1", posted: 0);
            Rule("LCancelled", "1", cancel: 1);
            Rule("LNoDateType", "3");
            // This rule's range ends on the tested day itself, so, as in CheckDate, the end day is
            // not part of the range.
            Db.Rule("LLapsed", 1, new DateTime(2026, 2, 1), wednesday, 1M);
            Db.Prop("LLapsed", "SpDateType", "1");
            Rule("L2", "2");
            Db.Row("SPromoExYear", "L2", 2026);
            Db.Row("SPromoExMonth", "L2", 3);
            Db.Row("SPromoExDay", "L2", 4);
            Rule("L2OtherDay", "2");
            Db.Row("SPromoExYear", "L2OtherDay", 2026);
            Db.Row("SPromoExMonth", "L2OtherDay", 3);
            Db.Row("SPromoExDay", "L2OtherDay", 5);
            Rule("LWednesday", "1");
            // Weekday 3 is Wednesday under the numbering from Monday as 1 that the weekday test
            // shows.
            Db.Row("SPromoExWeek", "LWednesday", 3);
            Rule("LMonday", "1");
            Db.Row("SPromoExWeek", "LMonday", 1);
            Rule("LAllDay", "1");
            // wednesday carries no time of day, so its midnight lies inside 00:00 to 23:59. The
            // span from 23:59 to 00:00 below holds no time, which drops LNoTime.
            Db.Row("SPromoExTime", "LAllDay", "00:00", "23:59");
            Rule("LNoTime", "1");
            Db.Row("SPromoExTime", "LNoTime", "23:59", "00:00");
            Rule("LVip", "1");
            Db.Prop("LVip", "OnlyVip", "1");
            Rule("LClass", "1");
            Db.Row("SPromoExCustomer", "LClass", 1, "Class_ID", "LA");
            Rule("LOtherClass", "1");
            Db.Row("SPromoExCustomer", "LOtherClass", 1, "Class_ID", "LB");
            Rule("L18", "1", 18);
            Rule("LUnitPrice", "1");
            Db.Prop("LUnitPrice", "IsUnitPriceType", "1");

            List<string> member = Db.IDs(SPromoEx.GetSPromoExList(wednesday, "LC1", "V1"));
            foreach (string id in new[] { "L1", "L2", "LWednesday", "LAllDay", "LVip", "LClass" })
                Assert.Contains(id, member);
            foreach (string id in new[] { "LUnposted", "LCancelled", "LNoDateType", "LLapsed", "L2OtherDay", "LMonday", "LNoTime", "LOtherClass", "L18", "LUnitPrice" })
                Assert.DoesNotContain(id, member);
            // An empty member number drops the OnlyVip rule but keeps the others.
            List<string> guest = Db.IDs(SPromoEx.GetSPromoExList(wednesday, "LC1", ""));
            Assert.Contains("L1", guest);
            Assert.DoesNotContain("LVip", guest);
        }
    }
}
