/*
 * Two xunit facts check, without starting the encoder, that a Messenger built with 0 throws
 * NotConnectedException on STOP before any connection, and that nested MethodLogContext scopes
 * push and pop their names on log4net's thread NDC stack.
 */
namespace com.soldanix.tests
{
	using log4net;
	using log4net.Util;

	using Xunit;

	using com.soldanix.common;
	using com.soldanix.myHD.encoding;

	/// <summary>
	/// Rules that the jobs rest on, taken part by part without a running program.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void SendMessageBeforeTheTunerConnectsThrows()
		{
			Assert.Throws<NotConnectedException>(() => new Messenger(0).SendMessage(MessageCode.STOP));
		}

		[Fact]
		public void MethodLogContextPushesItsNameOntoTheNdcAndPopsItOnDispose()
		{
			ILog log = LogManager.GetLogger(typeof(RuleTests));
			ThreadContextStack ndc = ThreadContext.Stacks["NDC"];

			using (new MethodLogContext(log, "Outer"))
			{
				using (new MethodLogContext(log, "Inner", true))
				{
					// log4net's stack prints its entries joined by spaces, so the inner name
					// follows the outer one.
					Assert.Equal("Outer Inner", ndc.ToString());
				}
				Assert.Equal("Outer", ndc.ToString());
			}
			Assert.Equal(0, ndc.Count);
		}
	}
}
