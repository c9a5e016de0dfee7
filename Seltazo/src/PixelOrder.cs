/*
 * Names the channel order of pixel data: blue-first or red-first.
 */
namespace Seltazo
{
	public enum PixelOrder
	{
		BGR = 0,
		RGB = 1,
	}
}
