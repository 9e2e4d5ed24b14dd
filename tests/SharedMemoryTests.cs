/*
 * Exercises the shared-memory model by defining parameters from ICD-style XML elements on named
 * memory locations and payloads, then writing raw words, engineering values or strings and reading
 * them back. Each test builds its own SharedMemory, adds a location, attaches parameters through
 * Define, and only then sets values, because a parameter decodes whatever its location currently
 * holds. Bit positions in the XML are one-based, so bit='9' starts at the second byte. The fields
 * inside one parameter add their scaled values together.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using S2309_DATA_PANEL;
using Xunit;

public class SharedMemoryTests
{
    /// <summary>
    /// Every set call in these tests passes this one timestamp; no assertion checks it.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Parses the XML text and hands it to AddNew_MemoryParameter, returning whatever that yields,
    /// which for a well-known name can be an object that already exists.
    /// </summary>
    static SharedMemory.MemoryParameter Define(SharedMemory memory, SharedMemory.MemoryLocation location, string xml)
    {
        return memory.AddNew_MemoryParameter(location, XElement.Parse(xml));
    }

    [Fact]
    public void ParameterFromIcdElementDecodesRawWord()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        // The bit-1 nibble holds 3 and the bit-5 nibble holds 2, weighted by resolution 16, so the
        // fields sum to 2 x 16 + 3 = 35.
        var fields = Define(memory, location, "<parameter name='fields'><field bit='5' length='4' resolution='16'/><field bit='1' length='4'/></parameter>");
        var scaled = Define(memory, location, "<parameter name='scaled' bit='11' length='8' resolution='0.5' signed='True' factor='2' index='10' units='ft'/>");

        // Bits 11 to 18 receive 0xF6, which read as a signed 8-bit value is -10, while the low
        // byte 0x23 feeds the two nibble fields.
        location.SetMemoryLocation("bus", (0xF6L << 10) | 0x23, Now);

        Assert.Null(fields.IcdFault);
        Assert.Equal(35.0, fields.Value);
        // raw -10 x 0.5 / 2 - 10
        Assert.Equal(-12.5, scaled.Value);
        Assert.Equal("ft", scaled.Units);
        Assert.False(scaled.IsInteger);
    }

    [Fact]
    public void EnumShowsItsDescriptionAndFormatApplies()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        // With no bit attribute the parameter starts at bit 1 and reads the two low bits; only raw
        // 1 has an enum entry.
        var discrete = Define(memory, location, "<parameter name='d' length='2'><enum desc='Ground' value='0b1'/></parameter>");
        var hex = Define(memory, location, "<parameter name='h' bit='9' length='8' format='{0:X2}'/>");

        // The low bits are 1, which matches Ground, and bits 9 to 16 hold 0x0A, which the X2
        // format prints as two hex digits.
        location.SetMemoryLocation("bus", (0x0AL << 8) | 1, Now);
        Assert.Equal("Ground", discrete.ValueString);
        Assert.Equal("0A", hex.ValueString);

        // Raw 2 has no enum entry, so the text falls back to the number.
        location.SetMemoryLocation("bus", 2, Now);
        Assert.Equal("2", discrete.ValueString);

        // Setting by description looks up the enum entry and writes its value, 1.
        discrete.SetMemoryParameterValueString("user", "Ground", Now);
        Assert.Equal(1.0, discrete.Value);
    }

    [Fact]
    public void ValueSetReadsBackWithFactorAndIndex()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        var factor = Define(memory, location, "<parameter name='f' length='8' factor='2'/>");
        var index = Define(memory, location, "<parameter name='i' bit='9' length='8' resolution='0.5' index='10'/>");
        var fields = Define(memory, location, "<parameter name='s'><field bit='17' length='4'/><field bit='21' length='4' resolution='16'/></parameter>");

        factor.SetMemoryParameterValue("user", 10, Now);
        index.SetMemoryParameterValue("user", 90.0, Now);
        fields.SetMemoryParameterValue("user", 35, Now);

        // Writing and reading invert each other, so factor, resolution and index cancel on the
        // round trip.
        Assert.Equal(10.0, factor.Value);
        Assert.Equal(90.0, index.Value);
        Assert.Equal(35.0, fields.Value);
        // 35 splits into 2 steps of 16 in bits 21 to 24 and 3 in bits 17 to 20, so the third byte
        // reads 0x23.
        Assert.Equal(0x23L, (location.Memory >> 16) & 0xFF);
        // The location records the name of its last writer.
        Assert.Equal("user", location.Setter);

        // a value that is a whole number of steps encodes to that step; one between steps truncates
        var steps = memory.AddNew_MemoryLocation("bus");
        var freq = Define(memory, steps, "<parameter name='FREQ_A' bit='11' length='12' resolution='0.1'/>");
        var split = Define(memory, steps, "<parameter name='split'><field bit='5' length='4' resolution='1'/><field bit='1' length='4' resolution='0.1'/></parameter>");
        // In floating point 0.3 / 0.1 is 2.9999999999999996, yet the value encodes as raw 3, so a
        // whole number of steps is not lost to truncation.
        freq.SetMemoryParameterValue("user", 0.3, Now);
        // 9.7 puts 9 whole units in the bit-5 field and the remaining 0.7 as 7 tenths in the bit-1
        // field, giving 0x97.
        split.SetMemoryParameterValue("user", 9.7, Now);
        Assert.Equal(0x97L, steps.Memory & 0xFF);
        // FREQ_A starts at bit 11, so a shift by 10 isolates its raw count.
        Assert.Equal(3L, steps.Memory >> 10);
        // 0.35 is 3.5 steps and truncates down to raw 3.
        freq.SetMemoryParameterValue("user", 0.35, Now);
        Assert.Equal(3L, steps.Memory >> 10);
    }

    [Fact]
    public void ValuesPastTheRangeClamp()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        var unsigned = Define(memory, location, "<parameter name='u' length='8'/>");
        var signed = Define(memory, location, "<parameter name='s' bit='9' length='8' signed='True'/>");

        // An unsigned 8-bit parameter caps at 255 and floors at 0.
        unsigned.SetMemoryParameterValue("user", 300, Now);
        signed.SetMemoryParameterValue("user", 200, Now);
        Assert.Equal(255.0, unsigned.Value);
        Assert.Equal(127.0, signed.Value);

        unsigned.SetMemoryParameterValue("user", -5, Now);
        // The signed limits are symmetric here: 200 reads back as 127 and -200 as -127.
        signed.SetMemoryParameterValue("user", -200, Now);
        Assert.Equal(0.0, unsigned.Value);
        Assert.Equal(-127.0, signed.Value);
    }

    [Fact]
    public void Utf8TextRoundTrips()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("uart");
        // 64 bits give eight bytes of text, and "héllo" needs six bytes in UTF-8 because é takes
        // two.
        var text = Define(memory, location, "<parameter name='t' length='64' encoding='UTF-8'/>");

        text.SetMemoryParameterValueString("user", "héllo", Now);

        Assert.Equal("héllo", text.Value);
        Assert.True(text.IsEqualTo("héllo"));
    }

    [Fact]
    public void IsEqualToAcceptsOneStepOfTheFinestResolution()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        // With resolution 0.5 the tolerance is strictly below one step: offsets of 0.4 match,
        // while offsets of 0.5 do not.
        var parameter = Define(memory, location, "<parameter name='p' length='8' resolution='0.5'/>");
        parameter.SetMemoryParameterValue("user", 10, Now);

        Assert.True(parameter.IsEqualTo(10.4));
        Assert.True(parameter.IsEqualTo(9.6));
        Assert.False(parameter.IsEqualTo(10.5));
        Assert.False(parameter.IsEqualTo(9.5));
        // The numeric parameter does not match the string form of its value.
        Assert.False(parameter.IsEqualTo("10"));
    }

    [Fact]
    public void WellKnownNameDefinedTwiceIsOneObjectThatMoves()
    {
        var memory = new SharedMemory();
        var first = memory.AddNew_MemoryLocation("a");
        var second = memory.AddNew_MemoryLocation("b");

        // ABC_DEF counts as a well-known name and plain does not, as the last assertion shows; a
        // value attribute writes that initial value into the location.
        var original = Define(memory, first, "<parameter name='ABC_DEF' length='8' value='5'/>");
        // Redefining a well-known name returns the same object, moves it from the first location
        // to the second and adopts the new bit position.
        var redefined = Define(memory, second, "<parameter name='ABC_DEF' bit='9' length='8' value='7'/>");
        var plain = Define(memory, second, "<parameter name='plain' length='8'/>");

        Assert.Same(original, redefined);
        Assert.Same(second, original.Memory);
        Assert.Empty(first.Parameters);
        Assert.Equal(1, second.Parameters.Count(pred => pred == original));
        Assert.Equal(9u, original.Fields[0].Bit);
        // the new definition's initial value lands in the new location only
        Assert.Equal(5L, first.Memory);
        Assert.Equal(0x700L, second.Memory);
        // The SharedMemory list holds the moved parameter once and does not include plain.
        Assert.Equal(new[] { original }, memory.MemoryParameters);
        Assert.False(plain.IsWellKnownName);
    }

    [Fact]
    public void DefinitionWithoutLengthRecordsAnIcdFault()
    {
        var memory = new SharedMemory();
        // Length has no default, so the definition is rejected: fault text is recorded and no XML
        // definition is kept.
        var parameter = Define(memory, memory.AddNew_MemoryLocation("bus"), "<parameter name='p' bit='3'/>");

        Assert.StartsWith("Error: ", parameter.IcdFault);
        Assert.Null(parameter.XmlDefinition);
    }

    [Fact]
    public void CloneCarriesEachParameterOnceOnItsOwnMemory()
    {
        var memory = new SharedMemory();
        var location = memory.AddNew_MemoryLocation("bus");
        Define(memory, location, "<parameter name='lo' length='8'/>");
        Define(memory, location, "<parameter name='hi' bit='9' length='8'/>");
        location.SetMemoryLocation("bus", 0x0102, Now);

        // The clone gets its own memory word, so writing 0x0304 to it leaves the source at 0x0102.
        var copy = location.Clone("log", 0);
        copy.SetMemoryLocation("log", 0x0304, Now);

        Assert.Equal(new[] { "lo", "hi" }, copy.Parameters.Select(p => p.Name));
        // The clone's low byte 0x04 and second byte 0x03 decode per parameter, in definition
        // order.
        Assert.Equal(new object[] { 4.0, 3.0 }, copy.Parameters.Select(p => p.Value));
        Assert.Equal(new object[] { 2.0, 1.0 }, location.Parameters.Select(p => p.Value));
    }

    [Fact]
    public void PayloadIsReadAndWrittenLittleEndianFromOneBasedStarts()
    {
        var memory = new SharedMemory();
        // Starts count from 1 and lengths are in bytes (2 + 1 + 2 = 5); the third index holds a
        // fixed byte and no parameter.
        var payload = memory.AddNew_MemoryPayload("uart", XElement.Parse(
            "<payload name='frame' length='5'>" +
            "<index start='1' length='2'><parameter name='word' length='16'/></index>" +
            "<index start='3' length='1' fixed='0x7E'/>" +
            "<index start='4' length='2'><parameter name='count' length='16'/></index>" +
            "</payload>"));
        // The fixed byte is present at the third position before any write.
        Assert.Equal(new byte[] { 0, 0, 0x7E, 0, 0 }, payload.GetMemoryPayload());

        // Each multi-byte index is read little-endian: 0x34, 0x12 gives 0x1234, and 0x05, 0x00
        // gives 5.
        payload.SetMemoryPayload("hw", new byte[] { 0x34, 0x12, 0x7E, 0x05, 0x00 }, Now);

        // ValueString is decimal, hence the comparison with 0x1234.ToString(); PayloadIndexes
        // follow XML order, so [1] is the fixed index and [2] is count.
        Assert.Equal(0x1234.ToString(), payload.PayloadIndexes[0].Memory.Parameters[0].ValueString);
        Assert.Equal(5.0, payload.PayloadIndexes[2].Memory.Parameters[0].Value);
        Assert.True(payload.PayloadIndexes[1].IsFixed);
        Assert.Equal(0x7EL, payload.PayloadIndexes[1].Fixed);

        // Writing a parameter updates the payload bytes: 0x0201 lands as 0x01, 0x02, and the other
        // bytes stay as they were.
        payload.PayloadIndexes[2].Memory.Parameters[0].SetMemoryParameterValue("user", 0x0201, Now);
        Assert.Equal(new byte[] { 0x34, 0x12, 0x7E, 0x01, 0x02 }, payload.GetMemoryPayload());
    }

    [Fact]
    public void PayloadIndexWithoutStartOrLengthRecordsAnIcdFault()
    {
        var memory = new SharedMemory();
        var payload = memory.AddNew_MemoryPayload("uart", XElement.Parse(
            "<payload name='frame' length='2'><index length='1'/><index start='2'/></payload>"));

        // One index lacks start and the other lacks length, and both record the same fault prefix.
        Assert.All(payload.PayloadIndexes, index => Assert.StartsWith("Error: payload index requires", index.IcdFault));
    }
}
