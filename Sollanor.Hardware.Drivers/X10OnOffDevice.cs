/*
 * Follows one unit's on/off state: it subscribes to the driver's OnOffEvent, keeps only the
 * reports for its own house and device code, stores the value, and raises it again as its own
 * OnOffEvent.
 */
using System;

namespace Sollanor.Hardware.Drivers
{
	public class X10OnOffDevice
	{
		private X10.X10HouseCode hc;
		private X10.X10DeviceCode dc;
		private X10 x10 = null;
		
		public X10OnOffDevice(X10 driver, X10.X10HouseCode houseCode, X10.X10DeviceCode deviceCode)
		{
			x10 = driver;

			hc = houseCode;
			dc = deviceCode;
			bOn = false;

			x10.OnOffEvent += new X10.X10OnOffEventHandler(X10OnOffEventHandler);
		}

		#region EventHandler's

		public delegate void OnOffEventHandler(bool bOn);
		public event OnOffEventHandler OnOffEvent;
		#endregion

		private void X10OnOffEventHandler(X10.X10HouseCode houseCode, X10.X10DeviceCode deviceCode, bool bOn)
		{
			if((houseCode == hc) && (deviceCode == dc))
				On = bOn;
		}

		#region properties
		private bool bOn;
		/// <summary>
		/// Every set raises OnOffEvent, even when the value is unchanged, and it runs on the
		/// driver's receive thread.
		/// </summary>
		private bool On
		{
			get
			{
				return bOn;
			}
			set
			{
				bOn = value;
				if (OnOffEvent != null)
				{
					OnOffEvent(bOn);
				}
			}
		}
		#endregion
	}
}
