/*
 * Checks how enum members map to database values and back, using TestStatus. A member with
 * NDBValue uses that text, and a member without one uses its number.
 */
using ZENMETRA.DAL.Attributes;
using ZENMETRA.DAL.Extensions;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    public enum TestStatus
    {
        None = 0,
        [NDBValue("A")]
        Active = 1,
        [NDBValue("P")]
        Passive = 2,
        Archived = 3
    }

    public class DBEnumExtensionsTests
    {
        [Fact]
        public void EnumToDatabaseValue()
        {
            Assert.Equal("A", TestStatus.Active.ValueToString());
            Assert.Equal("3", TestStatus.Archived.ValueToString());
            // A value with no member gives an empty string.
            Assert.Equal(string.Empty, ((TestStatus)9).ValueToString());

            Assert.Equal("P", DBEnumExtensions.GetDbValueFromEnum(TestStatus.Passive));
            Assert.Equal(3, DBEnumExtensions.GetDbValueFromEnum(TestStatus.Archived));
        }

        [Fact]
        public void DatabaseValueToEnum()
        {
            // StringToEnum ignores case and gives the default member when nothing matches, so "3"
            // gives None rather than Archived. GetEnumFromDbValue below matches case exactly and
            // gives null instead.
            Assert.Equal(TestStatus.Active, "a".StringToEnum<TestStatus>());
            Assert.Equal(TestStatus.Passive, 'P'.StringToEnum<TestStatus>());
            Assert.Equal(TestStatus.None, "3".StringToEnum<TestStatus>());
            Assert.Equal(0, "A".StringToEnum<int>());

            Assert.Equal(TestStatus.Passive, DBEnumExtensions.GetEnumFromDbValue<TestStatus>("P"));
            Assert.Null(DBEnumExtensions.GetEnumFromDbValue<TestStatus>("p"));
            Assert.Null(DBEnumExtensions.GetEnumFromDbValue(typeof(TestStatus), "Z"));
        }
    }
}
