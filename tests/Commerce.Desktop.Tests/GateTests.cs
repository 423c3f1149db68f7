/*
 * Checks that Gate picks the login for the server's origin from gate.json, and that ErrorLog
 * appends to error.log, each in a fresh temporary data folder.
 */
namespace Commerce.Desktop.Tests;

[Collection("data folder")]
public class GateTests
{
    public GateTests() => DataFolder.UseTemporary();

    [Fact]
    public void LoginIsTheOneForTheServersOrigin()
    {
        Assert.Null(Gate.Current(new Uri("https://portal.example.com/")));

        DataFolder.WriteGate("https://portal.example.com", "kunde", "geheim");
        // A mixed-case host, an explicit port 443 and a path still match the entry's origin.
        var login = Gate.Current(new Uri("https://Portal.example.com:443/desktop/"));

        Assert.Equal(("kunde", "geheim"), (login?.UserName, login?.Password));
        Assert.Null(Gate.Current(new Uri("https://other.example.com/")));
    }

    [Fact]
    public void ErrorLogAppendsEachEntry()
    {
        ErrorLog.Write("Update check failed");
        // The exception's text holds its type name and message.
        ErrorLog.Write(new InvalidOperationException("boom"));

        var lines = File.ReadAllText(Path.Combine(AppInfo.DataFolder, "error.log"));
        Assert.Contains("Update check failed", lines);
        Assert.Contains("System.InvalidOperationException: boom", lines);
    }
}
