/*
 * Rate control modes; SetRateControl turns these into native mode 0 or 1.
 */
#pragma warning disable 1591
namespace GarriTor.Encoder {
	public enum RateControlTypes {
		CONSTANT_BITRATE = 1,
		CONSTANT_QUALITY = 0,
	}
}
#pragma warning restore 1591
