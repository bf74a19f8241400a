/*
 * Checks which database a saved server connects to, and how a server named at start-up merges with
 * the saved list.
 */
using jalnenex.master;
using jalnenex.master.Enums;
using Xunit;

namespace Program.Tests.Master;

public class ConnectionChoiceTests
{
    [Fact]
    public void The_database_picked_in_the_connection_dialog_is_the_one_connected_to()
    {
        var server = new PreviousServer { ServerName = "srv", DatabaseList = ["Alpha", "Beta"] };

        Assert.Equal("Beta", server.ChooseDatabase("Beta"));
        // A name that is not in the list falls back to the first database.
        Assert.Equal("Alpha", server.ChooseDatabase("Gamma"));
    }

    [Fact]
    public void A_saved_server_named_on_the_command_line_keeps_the_database_given()
    {
        var settings = new ConnectionWindowSettings();
        settings.PreviousServers.Add(new PreviousServer { ServerName = "srv", DatabaseName = "Alpha", AuthConnectionType = ConnectionTypeEnum.WindowsAuth });

        settings.ValidateTempServer(new PreviousServer { ServerName = "srv", DatabaseName = "Beta", AuthConnectionType = ConnectionTypeEnum.WindowsAuth });
        settings.LastServerName = "srv";

        Assert.Equal("Beta", settings.GetCurrentServer.DatabaseName);
        // The given server updates the saved entry's database instead of adding a second srv
        // entry.
        Assert.Single(settings.PreviousServers);
    }
}
