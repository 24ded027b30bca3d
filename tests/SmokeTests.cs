namespace Gorgias.Tests;

[Collection("host")]
public class SmokeTests(HostFixture host)
{
    [Fact]
    public async Task PingWithoutTokenIsUnauthorized()
    {
        var response = await host.CreateClient().GetAsync("/gorgias/ping");
        Assert.Equal(401, (int)response.StatusCode);
    }
}
