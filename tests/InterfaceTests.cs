/*
 * Checks the U2004 and U1713_11 interface wrappers. Command answers its own calls, such as the
 * hardware description, and hands other text to the board, whose changed state the tests then
 * read. Frame must return a well-formed frame unchanged and null for a malformed one. The
 * remaining tests cover log record text and the inverted, dimming discrete port.
 */
using System;
using System.Linq;
using S2309_DATA_PANEL;
using U1713_11_Dll_Library;
using U2004_11_Dll_Library;
using Xunit;

public class InterfaceTests
{
    /// <summary>
    /// Builds a 75-byte frame with 0xA5 in the first two and last two bytes, byte 2 left at 0, the
    /// opcode in byte 3 and 0x42 in byte 4.
    /// </summary>
    static byte[] Frame(byte opcode)
    {
        var frame = new byte[75];
        frame[0] = frame[1] = frame[73] = frame[74] = 0xA5;
        frame[3] = opcode;
        frame[4] = 0x42;
        return frame;
    }

    static void AssertFrameRules(Func<byte[], byte[]> send, byte opcode)
    {
        // A well-formed frame must come back equal; each case after it breaks one rule (a byte
        // short, byte 73 cleared, a nonzero byte 2, or the unknown opcode 0xEE) and must give
        // null.
        Assert.Equal(Frame(opcode), send(Frame(opcode)));

        Assert.Null(send(Frame(opcode).Take(74).ToArray()));
        var marker = Frame(opcode); marker[73] = 0;
        Assert.Null(send(marker));
        var channel = Frame(opcode); channel[2] = 1;
        Assert.Null(send(channel));
        Assert.Null(send(Frame(0xEE)));
    }

    [Fact]
    public void U2004CommandTriesTheInterfaceThenTheBoard()
    {
        var board = new U2004();
        var u2004 = new U2004_Interface(board, "FT1", "COM7");

        Assert.Equal("u2004 - FT1", u2004.Command("GetHardwareDescription()"));
        Assert.Equal("", u2004.Command("PortStart(A429Port.TX_1429_0)"));
        Assert.True(board.Status.Find(pred => pred.Port == U2004.A429Port.TX_1429_0).IsRunning);
    }

    [Fact]
    public void U1713CommandTriesTheInterfaceThenTheBoard()
    {
        var board = new U1713_11();
        var u1713 = new U1713_11_Interface(board, "FT2", "COM8");

        Assert.Equal("u1713_11 - FT2", u1713.Command("GetHardwareDescription()"));
        Assert.Equal("", u1713.Command("A429_PortLs(Port.A429_RX_1_BASE)"));
        Assert.False(board.A429_PortStatuses.Find(pred => pred.PortId == U1713_11.Port.A429_RX_1_BASE).IsHighSpeed);
    }

    [Fact]
    public void U2004FramePassesOnlyWellFormedFrames()
    {
        var u2004 = new U2004_Interface(new U2004(), "FT1", "COM7");
        AssertFrameRules(u2004.Frame, (byte)U2004.Opcode.Status);
    }

    [Fact]
    public void U1713FramePassesOnlyWellFormedFrames()
    {
        var u1713 = new U1713_11_Interface(new U1713_11(), "FT2", "COM8");
        AssertFrameRules(u1713.Frame, (byte)U1713_11.Opcode.A429_PortStatus);
    }

    [Fact]
    public void LogRecordTextIsTimeThenData()
    {
        // The 678 ms are expected as .6780, four fractional digits, followed by Z for the zero
        // offset and a comma before the unchanged data.
        var record = new S2309_Interface.LogRecord(new DateTimeOffset(2026, 1, 2, 3, 4, 5, 678, TimeSpan.Zero), "rx0,012,0x0000001a");
        Assert.Equal("03:04:05.6780Z,rx0,012,0x0000001a", record.Text);
    }

    [Fact]
    public void DiscretePortReadsInputsInvertedAndDimsAChangeForOneUpdate()
    {
        var input = new U2004_Interface.DiscretePort() { IsInput = true };
        var output = new U2004_Interface.DiscretePort() { IsInput = false };

        // The input stores the opposite of what it is given, the output stores it as given, and
        // the input's change shows dimmed at 0.5.
        input.IsSet = true;
        output.IsSet = true;
        Assert.False(input.IsSet);
        Assert.True(output.IsSet);
        Assert.Equal(0.5, input.Opacity);

        // Setting the same value again stores the same result, so it is no change and the input
        // shows full opacity.
        input.IsSet = true;
        Assert.Equal(1.0, input.Opacity);
    }
}
