/*
 * Tests an endpoint channel against a loopback HTTP server that echoes request bodies, covering
 * uploads, pings, online state and retries. The constructor gives each test a fresh Server and an
 * Endpoint pointed at its URL, and Dispose closes the listener. The nested Endpoint treats a
 * WebServiceClientException whose response is "<fault/>" as a business error. The Server records
 * every body it receives, so tests can count how many attempts reached it. Setting Server.Busy
 * turns every reply into a 503, which is how the tests force failures and then recovery.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quanotra.Net;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class EndpointChannelTests : IDisposable
	{
		public EndpointChannelTests()
		{
			Support.HoldNetworkChange();
			this.server = new Server();
			this.endpoint = new Endpoint(this.server.Url);
		}

		[Fact]
		public void UploadAndPingReachTheEndpointAndSetOnline()
		{
			using (var channel = EndpointChannel.Create(this.endpoint))
			{
				// NextState skips the unknown (null) states, so true here means the first state
				// the channel settled on was online; the upload then comes back wrapped by the
				// server.
				Assert.True(EndpointChannelTests.NextState(channel));
				Assert.Equal("<ok><x/></ok>", channel.Upload(() => "<x/>", false).WaitLast(Support.Patience));

				// The cast works because the channel fills in the op that Endpoint.CreatePingOp
				// created, which is always this test's Ping type.
				var ping = (Ping) channel.Ping(null).WaitLast(Support.Patience);
				Assert.Equal("<ok><ping/></ok>", ping.Response);
				// PingStream yields the very same op instance that Ping returned, not a copy.
				Assert.Same(ping, channel.PingStream.FirstAsync().WaitLast(Support.Patience));
			}
		}

		[Fact]
		public void FaultIsABusinessErrorSentOnceAndStaysOnline()
		{
			using (var channel = EndpointChannel.Create(this.endpoint))
			{
				Assert.True(EndpointChannelTests.NextState(channel));

				// The server answers "<fault/>" with a 500 and echoes the body, so the exception's
				// Response matches IsBusinessError.
				var error = Assert.Throws<WebServiceClientException>(() => channel.Upload(() => "<fault/>", false).WaitLast(Support.Patience));

				Assert.Equal("<fault/>", error.Response);
				// A business error is not retried, so the server saw exactly one request.
				Assert.Equal(1, this.server.Count("<fault/>"));
				Assert.True(channel.OnlineState.FirstAsync().WaitLast(Support.Patience));
			}
		}

		[Fact]
		public void OtherErrorsAreTriedTwiceThenGoOffline()
		{
			using (var channel = EndpointChannel.Create(this.endpoint))
			{
				Assert.True(EndpointChannelTests.NextState(channel));
				// Busy is set only after the channel is already online, so the upload itself meets
				// the 503 replies.
				this.server.Busy = true;

				Assert.Equal("<busy/>", Assert.Throws<WebServiceClientException>(() => channel.Upload(() => "<x/>", false).WaitLast(Support.Patience)).Response);
				// Two attempts reached the server before the error surfaced, and the channel then
				// reports offline.
				Assert.Equal(2, this.server.Count("<x/>"));
				Assert.False(channel.OnlineState.FirstAsync().WaitLast(Support.Patience));
				// While offline, the ping does not throw; the failure is stored on the op through
				// SetError.
				Assert.IsType<WebServiceClientException>(((Ping) channel.Ping(null).WaitLast(Support.Patience)).Error);
			}
		}

		[Fact]
		public async Task RetriedUploadIsSentWhenBackOnline()
		{
			// Busy is set before the channel exists, so its first known state is offline.
			this.server.Busy = true;
			using (var channel = EndpointChannel.Create(this.endpoint))
			{
				Assert.False(EndpointChannelTests.NextState(channel));
				// With the retry flag true, the upload is kept pending after its failed attempts
				// instead of failing, and ToTask lets the test await it.
				var upload = channel.Upload(() => "<x/>", true).ToTask();
				Assert.True(SpinWait.SpinUntil(() => this.server.Count("<x/>") == 2, Support.Patience));

				this.server.Busy = false;
				// Pings at most 50 times with a pause of up to 100 ms after each one, stopping
				// early once the upload completes. Each ping gives the channel a chance to see the
				// server answering again.
				for (var i = 0; i < 50 && !upload.IsCompleted; i++)
				{
					channel.Ping(null).WaitLast(Support.Patience);
					await Task.WhenAny(upload, Task.Delay(100));
				}

				Assert.Equal("<ok><x/></ok>", await upload);
			}
		}

		public void Dispose()
		{
			this.server.Dispose();
		}

		static bool? NextState(IEndpointChannel channel)
		{
			// Null online states are filtered out, so this waits up to Support.Patience for the
			// first known state.
			return channel.OnlineState.Where(x => x.HasValue).FirstAsync().WaitLast(Support.Patience);
		}

		private readonly Server server;
		private readonly Endpoint endpoint;

		sealed class Endpoint : IEndpoint
		{
			public Endpoint(string url)
			{
				this.Url = url;
			}

			public string Url { get; }

			public Func<Exception, Exception> ToBusinessError => WebServiceClient.TranslateException;

			/// <summary>
			/// The null-conditional makes any other exception type, or a different response, count
			/// as not a business error.
			/// </summary>
			public Func<Exception, bool> IsBusinessError => e => (e as WebServiceClientException)?.Response == "<fault/>";

			public IPingOp CreatePingOp(ITimeService timeService)
			{
				// A new op is created on each call, so separate pings never share results.
				return new Ping();
			}
		}

		sealed class Ping : IPingOp
		{
			public string Response { get; private set; }

			public Exception Error { get; private set; }

			public string CreateRequestData()
			{
				return "<ping/>";
			}

			public IPingOp SetResponse(string response)
			{
				this.Response = response;
				// Returning this lets the channel hand back the same op it was given.
				return this;
			}

			public IPingOp SetError(Exception error)
			{
				this.Error = error;
				return this;
			}
		}

		/// <summary>
		/// Loopback HTTP endpoint: answers "&lt;ok&gt;body&lt;/ok&gt;", a 500 "&lt;fault/&gt;" to "&lt;fault/&gt;", a 503 "&lt;busy/&gt;" when busy.
		/// </summary>
		sealed class Server : IDisposable
		{
			public Server()
			{
				// The port comes from Support.FreePort. HttpListener requires its prefixes to end
				// in '/', which is why the URL has a trailing slash.
				this.Url = $"http://127.0.0.1:{Support.FreePort()}/sd/";
				this.listener.Prefixes.Add(this.Url);
				this.listener.Start();
				// The thread is a background thread, so it cannot keep the test process alive.
				new Thread(this.Serve) { IsBackground = true }.Start();
			}

			public string Url { get; }

			public volatile bool Busy;

			public int Count(string body)
			{
				// Enumerating a ConcurrentQueue works on a snapshot, so Count is safe while Serve
				// is still adding bodies.
				return this.bodies.Count(b => b == body);
			}

			public void Dispose()
			{
				this.listener.Close();
			}

			private void Serve()
			{
				// After Close, GetContext throws; the empty catch swallows it, and the loop then
				// sees IsListening false and ends.
				while (this.listener.IsListening)
				{
					try
					{
						var context = this.listener.GetContext();
						var body = new StreamReader(context.Request.InputStream).ReadToEnd();
						// Busy is read once per request, so the status code and the body always
						// agree.
						var busy = this.Busy;
						// Every body is recorded before the reply, busy ones included, so Count
						// sees each attempt.
						this.bodies.Enqueue(body);
						// For example, with "<x/>" and not busy, the reply is 200 with
						// "<ok><x/></ok>"; while busy it is 503 with "<busy/>".
						var bytes = Encoding.UTF8.GetBytes(busy ? "<busy/>" : body == "<fault/>" ? body : "<ok>" + body + "</ok>");
						context.Response.StatusCode = busy ? 503 : body == "<fault/>" ? 500 : 200;
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
					}
					catch (Exception)
					{
					}
				}
			}

			private readonly HttpListener listener = new HttpListener();
			private readonly ConcurrentQueue<string> bodies = new ConcurrentQueue<string>();
		}
	}
}
