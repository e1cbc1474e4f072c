/*
 * A ping operation that produces request data and records a response or an error; each setter
 * returns an IPingOp.
 */
using System;

namespace Quanotra.Net
{
	public interface IPingOp
	{
		IPingOp SetResponse(string response);
		IPingOp SetError(Exception error);
		string CreateRequestData();
	}
}
