using System.Runtime.Serialization;
using DockManger.Model;
using DockManger.ViewModel;
using Xunit;

namespace Window.Tests
{
    /// <summary>The About page's update text file (never fetched here: the tests give its text).</summary>
    public class AboutPageTests
    {
        private const string UpdateFile = "1.0.2.5\r\nhttps://127.0.0.1/dockmanager_1.0.2.5.exe\r\n2026-11-30\r\n" +
            "[Important updates]\r\nNone\r\n[New functions or enhancements]\r\n- Update history\r\n[Problems fixed]\r\n- Release date\r\n";

        public AboutPageTests()
        {
            WpfStandIn.Use();
        }

        [Fact]
        public void ParseUpdateInfo_ReadsVersionLinkAndSections()
        {
            var info = AboutPageViewModel.ParseUpdateInfo(UpdateFile);

            Assert.Equal(new[] { "1.0.2.5", "https://127.0.0.1/dockmanager_1.0.2.5.exe", "None", "- Update history", "- Release date" },
                new[] { info.NewVision, info.DownloadLink, info.ImportantUpdates, info.NewFunctionsOrEnhancements, info.ProblemsFixed });
        }

        // ParseVersionInfo: newest version, link and release date from the first three lines, the
        // update offered when the newest is above this window's Version (1.0.0.0 in the settings);
        // a file too short to hold them offers nothing. The page is made without its constructor,
        // which would fetch the file from its internet host.
        [Theory]
        [InlineData(UpdateFile, "1.0.2.5", "2026-11-30", true)]
        [InlineData("1.0.0.0\nhttps://127.0.0.1/dockmanager.exe\n--\n", "1.0.0.0", "--", false)]
        [InlineData("1.0.2.5\n", "--", "--", false)]
        public void ParseVersionInfo_SetsTheNewestVersionAndWhetherToUpdate(string content, string newest, string releaseDate, bool updateEnabled)
        {
            var page = (AboutPageViewModel)FormatterServices.GetUninitializedObject(typeof(AboutPageViewModel));
            var model = new SoftwareVersionModel();
            page.SoftwareVersionModel = model;

            typeof(AboutPageViewModel).GetMethod("ParseVersionInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(page, new object[] { content });

            Assert.Equal(new[] { newest, releaseDate }, new[] { model.NewestVersion, model.ReleaseDate });
            Assert.Equal(updateEnabled, model.UpdateEnabled);
        }
    }
}
