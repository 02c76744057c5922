using System;
using System.Threading.Tasks;
using Branelor.WebUpdate;
using Xunit;

namespace DataManager.Tests
{
    public class WebUpdateTests
    {
        // The update check the main window makes at start-up, against the update server stand-in
        [Theory]
        [InlineData("1.15.0.0", true)]
        [InlineData("1.14.10.23023", false)]
        public async Task CheckForUpdateComparesTheServersNewestVersion(string newest, bool newer)
        {
            // Disposing the server at the end of the using block stops it after each case.
            using (var server = new UpdateServer.Server(newest))
            {
                var settings = new WebUpdateSettings("MultiChannelDataManager")
                {
                    DialogStyle = WebUpdateSettings.enDialogStyle.NONE,
                    ServerAddress = server.Address
                };

                UpdateInfo updateInfo = await new WebUpdate(settings, "1.14.10.23023", false).CheckForUpdate();

                Assert.Equal(newer, updateInfo.HasNewerVersion());
                // The version the server reports is parsed into NewestVersion.
                Assert.Equal(Version.Parse(newest), updateInfo.NewestVersion.Version);
            }
        }
    }
}
