/*
 * Pushes a method name onto log4net's per-thread NDC stack while a using block runs, and can
 * optionally log Enter and Exit at debug level.
 */
namespace com.soldanix.common
{

	#region Imports
	using System;	
	using log4net;	
	#endregion

	public class MethodLogContext : IDisposable {
		private ILog _log;
		private IDisposable _stackItem;
		private bool		_logEnterExit;
	
		public MethodLogContext(ILog log, string methodName, bool logEnterExit) {
			Setup(log, methodName, logEnterExit);
		}

		public MethodLogContext(ILog log, string methodName) {
			Setup(log, methodName, false);
		}

		private void Setup(ILog log, string methodName, bool logEnterExit) {
			_logEnterExit = logEnterExit;
			_log = log;
			_stackItem = log4net.ThreadContext.Stacks["NDC"].Push(methodName);
			if (_logEnterExit) _log.Debug("Enter");
			
		}

		public void Dispose() {
			// Exit is logged before the pop, so the message still carries the method name in its
			// NDC.
			if (_logEnterExit) _log.Debug("Exit");
			_stackItem.Dispose();
		}

	}
}
