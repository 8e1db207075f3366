/*
 * Checks LocalStr in English and Czech: every string property must have a non-empty value, and
 * changing Culture must change which table is read. LocalStr.Culture is static and shared, so each
 * test restores the old culture in finally.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melvitia.Setup;
using Xunit;

namespace Setup.Tests
{
    public class LocalStrTests
    {
        /// <summary>
        /// Non-public flags make the properties show up whether the resource class exposes them
        /// publicly or internally; only string properties count.
        /// </summary>
        private static readonly PropertyInfo[] Strings = typeof(LocalStr)
            .GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(p => p.PropertyType == typeof(string)).ToArray();

        [Theory]
        [InlineData("en")]
        [InlineData("cs")]
        public void EveryStringIsThereInEachOfferedLanguage(string culture)
        {
            CultureInfo old = LocalStr.Culture;
            try
            {
                LocalStr.Culture = new CultureInfo(culture);
                // The count fixes the number of strings, so adding or removing one requires
                // updating 186 here.
                Assert.Equal(186, Strings.Length);
                Assert.Empty(Strings.Where(p => string.IsNullOrEmpty((string)p.GetValue(null))).Select(p => p.Name));
            }
            finally
            {
                LocalStr.Culture = old;
            }
        }

        [Fact]
        public void CzechTableIsReadForCzech()
        {
            CultureInfo old = LocalStr.Culture;
            try
            {
                LocalStr.Culture = new CultureInfo("en");
                Assert.Equal("Welcome", LocalStr.Welcome);
                LocalStr.Culture = new CultureInfo("cs");
                Assert.Equal("Vítejte", LocalStr.Welcome);
            }
            finally
            {
                LocalStr.Culture = old;
            }
        }
    }
}
