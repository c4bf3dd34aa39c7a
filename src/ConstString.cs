/*
 * Holds the application name as a compile-time constant.
 */
namespace AVIMux
{
	public class ConstString
	{
		public const string AppName = "AVIMux";
	}
}
