/*
 * Has no fields or methods beyond an empty constructor.
 */
namespace PointManVS.model
{
	public class Overlay
	{
		public Overlay ()
		{
		}
	}
}
