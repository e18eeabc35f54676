using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CrossCutter;
using ExternalServices.CMS;
using ExternalServices.Model.Requests;
using ExternalServices.Model.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    [Collection("SimulatedDevices")]
    public class CmsClientTests
    {
        [Fact]
        public void Card_device_lookup_sends_the_ra_context_and_decrypts_the_so_pin_encrypted_with_its_public_key()
        {
            string url = $"http://127.0.0.1:{HubHost.FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                JObject received = null;
                string cmsUser = null;
                var server = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    cmsUser = context.Request.Headers["CMSUSER"];
                    received = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    string soPin;
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString((string)received["publicKey"]);
                        soPin = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("SO-PIN-42"), false));
                    }
                    byte[] body = Encoding.UTF8.GetBytes("[{\"uuId\":\"555000111222\",\"errorId\":0,\"soPin\":\"" + soPin + "\",\"transStatusStartDate\":\"20260102\"}]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                CentralData.CentralData.Request = new CmsOperationRequest
                {
                    CodeBase = url, UserUuid = "999888777666", SessionId = "S1", SsoTicket = "T1", LifeCycleId = "1000", RaRoleDn = "cn=ra"
                };
                var serializer = new CmsSerializer();
                var cms = new CmsService(new CmsAdapter(new Cms(serializer, new WebRequestFactory()), new CryptUtility(), serializer));

                cms.SetupCmsData(BackEndOpType.Normal);
                var reply = cms.GetSmartCardDevice(null, "0A0A", "3B7D", true, null);

                Assert.True(server.Wait(10000));
                Assert.Equal("999888777666", cmsUser);
                Assert.Equal(("0A0A", "Credential Service", "JSESSIONID" + "S1"),
                    ((string)received["serialNumber"], (string)received["contextInfo"]["moduleName"], (string)received["contextInfo"]["sessionID"]));
                Assert.True(reply.IsSuccess);
                Assert.Equal(("555000111222", "SO-PIN-42", new DateTime(2026, 1, 2)), (reply.Data.Uuid, reply.Data.SoPin, reply.Data.TransStatusStartDate.Value));
            }
        }
    }
}
