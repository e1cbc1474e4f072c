/*
 * Remote object contract with a generic Ping whose type argument must itself be an IRemoteObject.
 */
namespace Quanotra.Runtime.Remoting
{
	public interface IRemoteObject
	{
		T Ping<T>() where T : IRemoteObject;
	}
}
