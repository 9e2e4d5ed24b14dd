using System.Xml.Linq;
using S2309_DATA_PANEL;
using Xunit;

public class SharedMemoryTests
{
    [Fact]
    public void ParameterFromIcdElementDecodesRawWord()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("test");
        var parameter = memory.AddNew_MemoryParameter(location, XElement.Parse(
            "<parameter name='ALT_RATE' bit='11' length='8' resolution='0.5' signed='True' units='ft'/>"));

        location.SetMemoryLocation("bus", 0xF6L << 10, System.DateTimeOffset.UtcNow);

        Assert.Null(parameter.IcdFault);
        Assert.Equal(-5.0, parameter.Value);
        Assert.Equal("ft", parameter.Units);
    }
}
