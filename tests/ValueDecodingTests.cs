/*
 * Checks the EIB group address type and the decoding of raw telegram bytes into values by EIS
 * type, with no hardware involved.
 */
using System;
using Sollanor.Hardware.Drivers.EIB;
using Xunit;

public class ValueDecodingTests
{
	[Fact]
	public void GroupAddressTextAndNumberFormsAgree()
	{
		GroupAddress text = new GroupAddress("1/2/121");
		// Three-level addresses pack as main×2048 + middle×256 + sub, so 1/2/121 is 2048 + 512 +
		// 121 = 2681.
		GroupAddress number = new GroupAddress(2681);
		Assert.True(text == number);
		Assert.Equal(2681, text.ToInt32());
		Assert.Equal("1/2/121", number.ToString());
		Assert.True(number.Equals("1/2/121"));
		Assert.False(number == "1/3/121");
		Assert.False(number == new GroupAddress("2/2/121"));
		// Bits above the 15-bit address are dropped.
		Assert.Equal("1/2/121", new GroupAddress(0x8000 | 2681).ToString());
	}

	[Theory]
	[InlineData("1/2")]
	[InlineData("1/2/3/4")]
	[InlineData("1/x/3")]
	public void MalformedGroupAddressThrows(string text)
	{
		Assert.ThrowsAny<Exception>(() => new GroupAddress(text));
	}

	[Fact]
	public void EachTypeDecodesItsBytes()
	{
		// An EIS5 value is 0.01 × mantissa × 2^exponent: 0C 1A has exponent 1 and mantissa 0x41A =
		// 1050, giving 21.
		Assert.Equal(21.0f, EISValue.ToSingle(new byte[] { 0x0C, 0x1A }, EISType.EIS5_16BitFloat));
		// The mantissa is two's complement: the sign bit alone stands for -2048.
		Assert.Equal(-21.0, EISValue.ToDouble(new byte[] { 0x8B, 0xE6 }, EISType.EIS5_16BitFloat), 3);
		Assert.Equal(-20.48f, EISValue.ToSingle(new byte[] { 0x80, 0x00 }, EISType.EIS5_16BitFloat));
		// Multi-byte counters are read most significant byte first, so 01 2C is 300, and FF FF is
		// -1 signed or 65535 unsigned.
		Assert.Equal(300, EISValue.ToInt32(new byte[] { 0x01, 0x2C }, EISType.EIS10_16BitCounter));
		Assert.Equal(-1, EISValue.ToInt16(new byte[] { 0xFF, 0xFF }, EISType.EIS10_16BitCounter));
		Assert.Equal(65535, EISValue.ToUInt16(new byte[] { 0xFF, 0xFF }, EISType.EIS10_16BitCounter));
		Assert.Equal(0x01020304u, EISValue.ToUInt32(new byte[] { 1, 2, 3, 4 }, EISType.EIS11_32BitCounter));
		Assert.Equal((byte)200, new EISValue(new byte[] { 200 }, EISType.EIS14_8BitCounter).Value);
		// 0x03 and 0x02 differ only in the lowest bit, which alone decides the switching value
		// here.
		Assert.Equal(true, new EISValue(new byte[] { 0x03 }, EISType.EIS1_Switching).Value);
		Assert.Equal(false, new EISValue(new byte[] { 0x02 }, EISType.EIS1_Switching).Value);
		Assert.Equal(1.5f, EISValue.ToSingle(BitConverter.GetBytes(1.5f), EISType.EIS9_32BitFloat));
	}

	[Fact]
	public void NumberOfBitsFollowsTheType()
	{
		// The bit count comes from the type alone, not from the length of the data passed in.
		Assert.Equal(1, new EISValue(new byte[] { 1 }, EISType.EIS1_Switching).NumberOfBits);
		Assert.Equal(8, new EISValue(new byte[] { 1 }, EISType.EIS14_8BitCounter).NumberOfBits);
		Assert.Equal(16, new EISValue(new byte[] { 1, 2 }, EISType.EIS5_16BitFloat).NumberOfBits);
		Assert.Equal(16, new EISValue(new byte[] { 1, 2 }, EISType.EIS10_16BitCounter).NumberOfBits);
		Assert.Equal(32, new EISValue(new byte[] { 1, 2, 3, 4 }, EISType.EIS9_32BitFloat).NumberOfBits);
		Assert.Equal(32, new EISValue(new byte[] { 1, 2, 3, 4 }, EISType.EIS11_32BitCounter).NumberOfBits);
	}

	[Fact]
	public void ParseAndTheSettersDecodeAnew()
	{
		EISValue value = EISValue.Parse(new byte[] { 0x0C, 0x1A }, EISType.EIS5_16BitFloat);
		Assert.Equal(21.0f, value.Value);
		// Changing Type decodes the same two bytes again, now as the counter 0x0C1A.
		value.Type = EISType.EIS10_16BitCounter;
		Assert.Equal(0x0C1A, value.Value);
		value.Data = new byte[] { 0x01, 0x2C };
		Assert.Equal("300", value.ToString());
	}
}
