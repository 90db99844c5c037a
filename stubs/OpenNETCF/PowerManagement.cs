// Stand-in for OpenNETCF's power management, which no registry serves. On a handheld the call
// keeps the device from suspending; a desktop has no such idle timer, so here it does nothing.
namespace OpenNETCF.WindowsCE
{
	public static class PowerManagement
	{
		public static void ResetSystemIdleTimer()
		{
		}
	}
}
