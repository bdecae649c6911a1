/*
 * Numeric H.263 framing choices, cast directly into the native encoder's frame type.
 */
#pragma warning disable 1591
namespace GarriTor.Encoder {
	public enum H263FramingTypes {
		RFC_2429 = 1,
		RFC_2190 = 0,
	}
}
#pragma warning restore 1591
