/*
 * Hands out IWipcService instances per target window handle and takes them back through Release;
 * it is also enumerable and disposable.
 */
using System;
using System.Collections.Generic;
using Quanotra.Collections;

namespace Quanotra.Runtime.Remoting.Services.Wipc
{
	public interface IWipcServiceRepository : IEnumerable<IWipcService>, IDisposable
	{
		IWipcService Get(IntPtr targetWindowHandle);
		void Release(IWipcService service);
	}
}
