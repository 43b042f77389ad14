/*
 * Empty callback used when a duplex channel needs one; NoOp does nothing.
 */
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Module.Services
{
	public class DummyCallback : IDummyCallback
	{
		public void NoOp()
		{
		}
	}
}
