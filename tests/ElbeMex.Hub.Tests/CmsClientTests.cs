/*
 * Checks CmsService over CmsAdapter and Cms against real HTTP. ServeOnce answers one request on a
 * free local port and hands back the JSON body it received, so each test can assert both what the
 * client sent and how it read the reply. The SimulatedDevices collection keeps these tests from
 * running in parallel with the other classes in that collection.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CrossCutter;
using ExternalServices.CMS;
using ExternalServices.Model.Certificates;
using ExternalServices.Model.Requests;
using ExternalServices.Model.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    [Collection("SimulatedDevices")]
    public class CmsClientTests
    {
        /// <summary>A CMS back end at url that answers one request with what answer makes of its body (received).</summary>
        private static HttpListener ServeOnce(string url, Func<JObject, string> answer, out Task<JObject> received, Action<HttpListenerRequest> seen = null)
        {
            // Started before the task, so the prefix is already bound when the client sends.
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            received = Task.Run(() =>
            {
                var context = listener.GetContext();
                // Runs before the body is read, so a test can capture request headers, as the
                // CMSUSER check does.
                seen?.Invoke(context.Request);
                var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                byte[] reply = Encoding.UTF8.GetBytes(answer(body));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
                return body;
            });
            return listener;
        }

        private static CmsService Client(string url)
        {
            // The request is static rather than an argument, so it has to be set before
            // SetupCmsData. The asserts later find its UserUuid in the CMSUSER header and its
            // SessionId in contextInfo.sessionID.
            CentralData.CentralData.Request = new CmsOperationRequest
            {
                CodeBase = url, UserUuid = "999888777666", SessionId = "S1", SsoTicket = "T1", LifeCycleId = "1000", RaRoleDn = "cn=ra"
            };
            var serializer = new CmsSerializer();
            var cms = new CmsService(new CmsAdapter(new Cms(serializer, new WebRequestFactory()), new CryptUtility(), serializer));
            cms.SetupCmsData(BackEndOpType.Normal);
            return cms;
        }

        [Fact]
        public void Card_device_lookup_sends_the_ra_context_and_decrypts_the_so_pin_encrypted_with_its_public_key()
        {
            string url = $"http://127.0.0.1:{HubHost.FreePort()}/";
            string cmsUser = null;
            using var listener = ServeOnce(url, received =>
            {
                string soPin;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Encrypts with the RSA public key (XML form) taken from the request, using
                    // PKCS#1 v1.5 padding because fOAEP is false. The reply's SO PIN comes out as
                    // SO-PIN-42 only if the client decrypts with its own private key.
                    rsa.FromXmlString((string)received["publicKey"]);
                    soPin = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("SO-PIN-42"), false));
                }
                return "[{\"uuId\":\"555000111222\",\"errorId\":0,\"soPin\":\"" + soPin + "\",\"transStatusStartDate\":\"20260102\"}]";
            }, out var server, request => cmsUser = request.Headers["CMSUSER"]);

            var reply = Client(url).GetSmartCardDevice(null, "0A0A", "3B7D", true, null);

            Assert.True(server.Wait(10000));
            var sent = server.Result;
            Assert.Equal("999888777666", cmsUser);
            // The session ID goes out with a JSESSIONID prefix, while the serial number is sent
            // unchanged.
            Assert.Equal(("0A0A", "Credential Service", "JSESSIONID" + "S1"),
                ((string)sent["serialNumber"], (string)sent["contextInfo"]["moduleName"], (string)sent["contextInfo"]["sessionID"]));
            Assert.True(reply.IsSuccess);
            Assert.Equal(("555000111222", "SO-PIN-42", new DateTime(2026, 1, 2)), (reply.Data.Uuid, reply.Data.SoPin, reply.Data.TransStatusStartDate.Value));
        }

        [Fact]
        public void A_certificate_from_a_ca_of_no_certificate_type_is_not_taken()
        {
            string url = $"http://127.0.0.1:{HubHost.FreePort()}/";
            // errorId 0 reports success, so the refusal has to come from the CA name otherca.
            using var listener = ServeOnce(url, _ => "{\"certificateStr\":\"MIIB\",\"caName\":\"otherca\",\"errorId\":0}", out var server);

            var reply = Client(url).RetrieveCertificate(new CsrWrapper { CsrSequenceNumber = 7 }, "1234", "0A0A");

            Assert.True(server.Wait(10000));
            Assert.False(reply.IsSuccess);
        }
    }
}
