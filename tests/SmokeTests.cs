using Xunit;

public class SmokeTests
{
    [Fact]
    public void ObjectBrokerStartsEmpty()
    {
        Assert.Null(Solvavio.Interfaces.ObjectBroker.LicenseManager);
    }
}
