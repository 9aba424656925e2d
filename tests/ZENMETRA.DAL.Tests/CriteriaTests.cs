/*
 * Pins down the SQL text that criteria and sort orders produce. Each comparison is wrapped as "(
 * field op value )", text values are quoted with inner quotes doubled, and numbers stay bare in
 * any culture. The And, Or and Not operators nest those texts, and equality is checked for both
 * criteria and orders.
 */
using System.Collections.Generic;
using System.Globalization;
using ZENMETRA.DAL.DataAccess.Criteria;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    public class CriteriaTests
    {
        [Fact]
        public void OperatorsBecomeSqlText()
        {
            Assert.Equal("( Name = 'Bob' )", new NCriteria("Name", "Bob").ToString());
            Assert.Equal("( Age >= 18 )", new NCriteria("Age", NCrType.IsGreaterThanOrEqualTo, 18).ToString());
            Assert.Equal("( Age <> 18 )", new NCriteria("Age", NCrType.IsNotEqualTo, 18L).ToString());
            Assert.Equal("( Name like '%ob%' )", new NCriteria("Name", NCrType.Contains, "ob").ToString());
            Assert.Equal("( Name like 'B%' )", new NCriteria("Name", NCrType.StartsWith, "B").ToString());
            Assert.Equal("( Name like '%b' )", new NCriteria("Name", NCrType.EndsWith, "b").ToString());
            // With no value, or with a null value, equals becomes "is null" and not-equal becomes
            // "is not null", each followed by two spaces before the closing parenthesis.
            Assert.Equal("( Name is null  )", new NCriteria("Name").ToString());
            Assert.Equal("( Name is not null  )", new NCriteria("Name", NCrType.IsNotNull).ToString());
            Assert.Equal("( Name is null  )", new NCriteria("Name", (object)null).ToString());
            Assert.Equal("( Name is not null  )", new NCriteria("Name", NCrType.IsNotEqualTo, null).ToString());
            Assert.Equal("( Id in (1, 2) )", new NCriteria("Id", NCrType.IsContainedIn, new[] { 1, 2 }).ToString());
            // A list of strings gives a quoted in-list, so b'c is written as 'b''c'.
            Assert.Equal("( Code in ('a', 'b''c') )", new NCriteria("Code", NCrType.IsContainedIn, new List<string> { "a", "b'c" }).ToString());
        }

        [Fact]
        public void ValuesAreQuotedUnlessNumbersOrFieldNames()
        {
            Assert.Equal("( Name = 'O''Brien' )", new NCriteria("Name", "O'Brien").ToString());
            Assert.Equal("( Name like '%O''B%' )", new NCriteria("Name", NCrType.IsInsensitiveLike, "O'B").ToString());
            // The string "18" stays quoted, because quoting follows the value's type, not whether
            // its text looks numeric.
            Assert.Equal("( Code = '18' )", new NCriteria("Code", "18").ToString());
            Assert.Equal("( Price < 3 )", new NCriteria("Price", NCrType.IsLessThan, 3m).ToString());

            // The decimal must print with a point even under a culture whose decimal separator is
            // a comma. The finally block restores the thread's culture so the code that runs after
            // it on this thread is unaffected.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("( Price < 3.5 )", new NCriteria("Price", NCrType.IsLessThan, 3.5m).ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // The trailing true marks the value as a field name, so Finish is written bare.
            Assert.Equal("( Start <= Finish )", new NCriteria("Start", NCrType.IsLessThanOrEqualTo, "Finish", true).ToString());
        }

        [Fact]
        public void CompositionsJoinAndNegate()
        {
            var name = new NCriteria("Name", "Bob");
            var age = new NCriteria("Age", NCrType.IsGreaterThan, 18);

            Assert.Equal("( Name = 'Bob' ) And ( Age > 18 )", (name & age).ToString());
            Assert.Equal("( Name = 'Bob' ) Or ( Age > 18 )", (name | age).ToString());
            // Joining with null returns the other operand itself, not a copy.
            Assert.Same(name, name & null);
            Assert.Same(age, null | age);
            Assert.Equal("NOT( Age > 18 )", (!age).ToString());
            // Negating leaves age unchanged, and negating twice cancels out.
            Assert.Equal("( Age > 18 )", age.ToString());
            Assert.Equal("( Age > 18 )", (!!age).ToString());

            var adult = new NCriteria("Adult", true);
            // A composition used as an operand is wrapped in its own parentheses. The bool true is
            // written as the quoted text 'True'.
            Assert.Equal("( ( Name = 'Bob' ) Or ( Age > 18 ) ) And ( Adult = 'True' )", ((name | age) & adult).ToString());
            Assert.Equal("NOT( ( Name = 'Bob' ) And ( Age > 18 ) )", (!(name & age)).ToString());
        }

        [Fact]
        public void CriteriaEqualityComparesSidesAndNot()
        {
            Assert.True(new NCriteria("Name", "Bob") == new NCriteria("Name", "Bob"));
            Assert.True(new NCriteria("Name", "Bob") != new NCriteria("Name", "Ann"));
            // A criterion and its negation are unequal, and so are the same texts with and without
            // the field-name flag.
            Assert.True(new NCriteria("Name", "Bob") != !new NCriteria("Name", "Bob"));
            Assert.True((NCriteria)null == null);
            Assert.True(new NCriteria("Age", NCrType.IsLessThan, 18) != new NCriteria("Age", NCrType.IsGreaterThan, 18));
            Assert.True(new NCriteria("Start", "Finish") != new NCriteria("Start", "Finish", true));
            Assert.False(new NCriteria("Name", "Bob").Equals((NCriteria)null));
        }

        [Fact]
        public void OrderWritesRevertsAndComparesByMember()
        {
            var order = new NOrder("Name", NOrderDir.Ascending);

            Assert.Equal("Name ASC", order.ToString());
            // Revert flips the order itself, so two calls bring it back to ascending. The equality
            // below then holds only because it compares the member and ignores the direction.
            Assert.Equal("Name DESC", order.Revert().ToString());
            Assert.Equal("Name ASC", order.Revert().ToString());
            Assert.Equal(new NOrder("Name", NOrderDir.Descending), order);
            Assert.NotEqual(new NOrder("Age", NOrderDir.Ascending), order);
            Assert.False(order.Equals(null));
            Assert.False(order.Equals("Name"));
        }
    }
}
