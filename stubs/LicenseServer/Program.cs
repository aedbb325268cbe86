// Stand-in for the licence server, which is not available here: it refuses every licence. On
// 127.0.0.1, http://127.0.0.1:PORT/ answers every SOAP heartbeat (PayloadEncryptor) with a fault,
// and net.tcp://127.0.0.1:PORT+1/ fails every IPageService call.
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace Licensing.Stubs
{
	internal class RefusingPageService : IPageService
	{
		public byte[] Process(byte[] data)
		{
			throw new FaultException("Licence refused.");
		}
	}

	internal static class LicenseServer
	{
		private const string SoapFault = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Server</faultcode><faultstring>Licence refused.</faultstring></soap:Fault></soap:Body></soap:Envelope>";

		//---------------------------------------------------------------------------------------------
		internal static IDisposable Start(int port)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() => Refuse(listener)) { IsBackground = true }.Start();
			ServiceHost host = new ServiceHost(typeof(RefusingPageService));
			host.AddServiceEndpoint(typeof(IPageService), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + (port + 1) + "/");
			host.Open();
			return new Stopper(listener, host);
		}
		//---------------------------------------------------------------------------------------------
		private static void Refuse(HttpListener listener)
		{
			while (listener.IsListening)
			{
				try
				{
					HttpListenerContext context = listener.GetContext();
					new StreamReader(context.Request.InputStream).ReadToEnd();
					byte[] body = Encoding.UTF8.GetBytes(SoapFault);
					context.Response.StatusCode = 500;
					context.Response.ContentType = "text/xml; charset=utf-8";
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
				catch { }
			}
		}
		//---------------------------------------------------------------------------------------------
		private static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			using (Start(port))
			{
				Console.WriteLine("Refusing licences on http://127.0.0.1:" + port + "/ and net.tcp://127.0.0.1:" + (port + 1) + "/");
				Thread.Sleep(Timeout.Infinite);
			}
		}
		//---------------------------------------------------------------------------------------------
		private class Stopper : IDisposable
		{
			private HttpListener listener;
			private ServiceHost host;

			internal Stopper(HttpListener listener, ServiceHost host)
			{
				this.listener = listener;
				this.host = host;
			}

			public void Dispose()
			{
				listener.Close();
				host.Abort();
			}
		}
	}
}
