/*
 * Event data holding one volume value, fixed when it is constructed.
 */
using System;

namespace Talnotro.Common
{
	public class VolumeEventArgs : EventArgs
	{
		private double volume;

		public VolumeEventArgs(double volume)
		{
			this.volume = volume;
		}

		public double Volume
		{
			get { return volume; }
		}
	}
}
