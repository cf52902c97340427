/*
 * Names the last phase that completed; None means detection hasn't finished.
 */
namespace Install.Bootstrapper
{
	public enum Phase
	{
		None,
		Detect,
		Plan,
		Apply
	}
}
