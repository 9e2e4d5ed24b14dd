/*
 * Checks how Utilities turns Python-style literal text into typed values and how Command runs a
 * call written as text, such as "Name(arg, ...)", against a U2004 instance.
 */
using S2309_DATA_PANEL;
using U2004_11_Dll_Library;
using Xunit;

public class UtilitiesTests
{
    [Fact]
    public void PythonValueConverterReadsEachLiteralForm()
    {
        // Input is trimmed; True and False become booleans, plain integers become long and
        // decimals become double.
        Assert.Equal(true, Utilities.PythonValueConverter(" True "));
        Assert.Equal(false, Utilities.PythonValueConverter("False"));
        Assert.Equal(10L, Utilities.PythonValueConverter("10"));
        Assert.Equal(2.5, Utilities.PythonValueConverter("2.5"));
        // Quotes of either kind are stripped.
        Assert.Equal("a b", Utilities.PythonValueConverter("'a b'"));
        Assert.Equal("x", Utilities.PythonValueConverter("\"x\""));
        // Binary, octal and hex literals with a prefix come back as ulong, unlike plain decimals.
        Assert.Equal(5UL, Utilities.PythonValueConverter("0b101"));
        Assert.Equal(15UL, Utilities.PythonValueConverter("0o17"));
        Assert.Equal(255UL, Utilities.PythonValueConverter("0xFF"));
        // A prefix followed by bad digits, or a dotted name, is not a literal and yields null.
        Assert.Null(Utilities.PythonValueConverter("0xZZ"));
        Assert.Null(Utilities.PythonValueConverter("A429Port.RX_1429_0"));
    }

    [Fact]
    public void CommandCallsAMethodByNameWithConvertedArguments()
    {
        var board = new U2004();

        // Command returns an empty string on success; the enum argument resolves from its A429Port
        // name, and passing 0x1FF sets entry 0xFF.
        Assert.Equal("", Utilities.Command(typeof(U2004), board, "PutIsUniqueSdi(A429Port.TX_1429_1, 0x1FF, True)"));
        Assert.True(board.Status.Find(pred => pred.Port == U2004.A429Port.TX_1429_1).IsUniqueSdi[0xFF]);
        // A space after the opening parenthesis is ignored.
        Assert.Equal("", Utilities.Command(typeof(U2004), board, "PutIsUniqueSdi( A429Port.TX_1429_2, 0x1FF, True)"));
        Assert.True(board.Status.Find(pred => pred.Port == U2004.A429Port.TX_1429_2).IsUniqueSdi[0xFF]);

        // An unknown method, or text with no argument list, returns null.
        Assert.Null(Utilities.Command(typeof(U2004), board, "NoSuchMethod(1)"));
        Assert.Null(Utilities.Command(typeof(U2004), board, "PortStart"));
        // 0x1FFFFFFFF is wider than 32 bits, so Command returns an error string naming the
        // argument instead of null.
        Assert.StartsWith("ERROR: argument '0x1FFFFFFFF' [0] does not parse to a UInt32 type",
            Utilities.Command(typeof(U2004), board, "SetDiscrete(0x1FFFFFFFF, 0)"));
    }
}
