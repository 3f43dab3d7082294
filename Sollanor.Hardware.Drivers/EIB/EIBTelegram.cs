/*
 * Declares the callback that carries a received group address and its data bytes.
 */
namespace Sollanor.Hardware.Drivers.EIB
{
	public delegate void EIBTelegramEventHandler(GroupAddress groupAddress, byte[] data);
}
