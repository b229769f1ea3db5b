/*
 * Checks Service1's static AES helpers directly, then runs its decryptReq endpoint end to end
 * against the insurer service that InsurerAndHost starts. That fixture launches the service as a
 * dotnet process at the authority of the apikeygeneration setting, using the key and API key the
 * tests use. It waits until the port accepts connections before opening Service1's host. xUnit
 * shares one fixture across DecryptReqTests and disposes it afterwards.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace Provider_Search.Tests
{
    public class EncryptionTests
    {
        const string Key = "YOUR_ENCRYPTION_KEY";

        [Fact]
        public void EncryptTextGivesTheOpensslAnswerAndDecryptTextReadsItBack()
        {
            Assert.Equal("WllCJW/NOP46vwRL3BCGAQ==", Service1.EncryptText(Key, "Provider_Search"));
            string lead = "{\"lead_id\":\"L-1001\",\"status\":\"Converted\"}";
            Assert.Equal(lead, Service1.DecryptText(Key, Service1.EncryptText(Key, lead)));
        }

        [Fact]
        public void DecryptTextThrowsWhereTheTextIsNotBase64()
        {
            // Expects the Base64 format error to reach the caller rather than be caught.
            Assert.Throws<FormatException>(() => Service1.DecryptText(Key, "not base64!"));
        }
    }

    // Starts the insurer's stand-in where tests/App.config points, and a WebServiceHost for Service1.
    public class InsurerAndHost : IDisposable
    {
        public const string BaseAddress = "http://127.0.0.1:8733/";
        readonly Process insurer;
        readonly WebServiceHost host = new WebServiceHost(typeof(Service1), new Uri(BaseAddress));

        public InsurerAndHost()
        {
            Uri api = new Uri(ConfigurationManager.AppSettings["apikeygeneration"]);
            DirectoryInfo bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs four folders up from the test output and reuses its build configuration
            // folder name to locate the insurer's build.
            string dll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs/Insurer/bin", bin.Parent.Name, "net10.0/Insurer.dll");
            insurer = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + api.GetLeftPart(UriPartial.Authority)
                + " --key YOUR_ENCRYPTION_KEY --apikey YOUR_API_KEY") { UseShellExecute = false });
            // Retries every 200 ms. Once i reaches 100 the filter stops matching and the
            // SocketException escapes, failing the fixture after about 20 seconds.
            for (int i = 0; ; i++)
            {
                try { new TcpClient(api.Host, api.Port).Close(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(200); }
            }
            host.Open();
        }

        public void Dispose()
        {
            host.Close();
            insurer.Kill();
        }
    }

    public class DecryptReqTests : IClassFixture<InsurerAndHost>
    {
        static string Post(string encData)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string body = JsonConvert.SerializeObject(new leadstatusreq { Enc_Data = encData });
                // The reply is a JSON string literal, so it is deserialized to string to recover
                // the raw text.
                return JsonConvert.DeserializeObject<string>(client.UploadString(InsurerAndHost.BaseAddress + "decryptReq", body));
            }
        }

        [Fact]
        public void DropreqGivesBackTheInsurersPlainText()
        {
            string lead = "{\"lead_id\":\"L-1002\",\"status\":\"Follow up\"}";
            Assert.Equal(lead, Post(Service1.EncryptText("YOUR_ENCRYPTION_KEY", lead)));
        }

        [Fact]
        public void DropreqGivesBackTheInsurersErrorAnswer()
        {
            // Expects the insurer's 400 status to arrive as a "400_" prefix rather than as an
            // exception.
            Assert.StartsWith("400_", Post("not AES text"));
        }
    }
}
