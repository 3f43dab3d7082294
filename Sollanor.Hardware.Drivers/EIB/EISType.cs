/*
 * Enumerates the EIS data types, numbered 0 to 5 in declaration order.
 */
namespace Sollanor.Hardware.Drivers.EIB
{
	public enum EISType
	{
		EIS1_Switching = 0,
		EIS5_16BitFloat = 1,
		EIS9_32BitFloat = 2,
		EIS10_16BitCounter = 3,
        EIS11_32BitCounter = 4,
        EIS14_8BitCounter = 5
	}
}
