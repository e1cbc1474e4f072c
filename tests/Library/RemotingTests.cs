/*
 * Checks the remoting channel factories over TCP and IPC by serving an Echo object from a second
 * AppDomain and calling it through a transparent proxy. It also checks the Platform.Mutex wrapper.
 * Host derives from MarshalByRefObject, so its Start and Stop run inside the server domain. The
 * domain is unloaded in a finally block even when an assertion fails.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Quanotra.Runtime.Remoting;
using Quanotra.Runtime.Remoting.Channels;
using Xunit;

namespace Quanotra.Tests.Library
{
	[Collection(Isolated.Name)]
	public class RemotingTests
	{
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void RemoteClientActivatesAnObjectServedInAnotherDomain(bool tcp)
		{
			// Each run uses a new random name, so its channel and URL do not clash with earlier
			// runs.
			var name = "sd-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var port = Support.FreePort();
			var domain = Support.NewDomain("server");
			try
			{
				var host = Support.CreateIn<Host>(domain);
				var url = host.Start(tcp, name, port);

				using (var client = RemotingTests.Factory(tcp, name, port))
				{
					Assert.Equal(url, client.Url);
					var channel = client.CreateClientChannel();

					var echo = RemoteClient.Activate<Echo>(client.Url);
					Assert.True(RemotingServices.IsTransparentProxy(echo));
					// The reply carries the server domain's id, which shows that the call crossed
					// into the other domain.
					Assert.Equal("hi from " + host.DomainId, echo.Say("hi"));
					Assert.NotEqual(AppDomain.CurrentDomain.Id, host.DomainId);

					host.Stop();
					// After Stop disconnects the object and disposes the server channel, a call
					// through the proxy fails with a remoting exception.
					Assert.True(Record.Exception(() => echo.Say("hi")).IsRemotingException());

					// Disposing the client unregisters its channel, so looking up the channel by
					// name now returns null; the using block then disposes the client again.
					client.Dispose();
					Assert.Null(ChannelServices.GetChannel(channel.ChannelName));
				}
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		[Fact]
		public void NamedMutexIsReleasedOnDisposeOnlyWhileOwned()
		{
			var name = "sd-test-" + Guid.NewGuid().ToString("N");

			// The first mutex asks for no initial ownership and reports that it created the name.
			// The second asks for ownership and releases it before it is disposed.
			using (new Platform.Mutex(false, name, out var created, new System.Security.AccessControl.MutexSecurity()))
			{
				Assert.True(created);
			}

			using (var mutex = new Platform.Mutex(true, name, out var created, new System.Security.AccessControl.MutexSecurity()))
			{
				mutex.ReleaseMutex();
			}
		}

		static ChannelFactory Factory(bool tcp, string name, int port)
		{
			// TCP binds the given port on loopback, while IPC ignores the port and uses "echo".
			return tcp ? (ChannelFactory) new TcpChannelFactory(name, "1.0", port, "127.0.0.1") : new IpcChannelFactory(name, "1.0", "echo");
		}

		public class Echo : RemoteObject
		{
			public string Say(string text)
			{
				return text + " from " + AppDomain.CurrentDomain.Id;
			}
		}

		public class Host : MarshalByRefObject
		{
			public int DomainId => AppDomain.CurrentDomain.Id;

			public string Start(bool tcp, string name, int port)
			{
				this.factory = RemotingTests.Factory(tcp, name, port);
				this.factory.CreateServerChannel();
				RemotingServices.Marshal(this.echo, this.factory.ModuleUri);
				return this.factory.Url;
			}

			public void Stop()
			{
				RemotingServices.Disconnect(this.echo);
				this.factory.Dispose();
			}

			private readonly Echo echo = new Echo();

			private ChannelFactory factory;
		}
	}
}
