using System;
using System.Globalization;
using System.Runtime.InteropServices;
using DockManger.DealHelper;
using Xunit;

namespace Window.Tests
{
    public class LanguageHelperTests
    {
        [DllImport("Kernel32.dll")]
        private static extern ushort GetThreadUILanguage();

        // The user's UI language is used when the window has texts for it, else English (1033);
        // the choice becomes the thread's UI language, and number/date formats stay en-US.
        [Theory]
        [InlineData("en_US.UTF-8", 1033)]
        [InlineData("de_DE.UTF-8", 1033)]
        public void ChoosesUserLanguageOrEnglish(string locale, int expected)
        {
            string old = Environment.GetEnvironmentVariable("LC_ALL");
            try
            {
                Environment.SetEnvironmentVariable("LC_ALL", locale);
                LanguageHelper.SetDefaultLanguage();
                LanguageHelper.ReSetUserDefaultUILanguage();

                Assert.Equal(expected, GetThreadUILanguage());
                Assert.Equal("en-US", CultureInfo.DefaultThreadCurrentCulture.Name);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LC_ALL", old);
            }
        }
    }
}
