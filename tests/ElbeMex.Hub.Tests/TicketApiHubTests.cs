/*
 * Drives the hub's ticket API through a HubHost by posting method calls and reading the "Result"
 * object of each reply. Tests obtain a handle from Initialize and pass it to the ticket methods.
 * They then check the IsSuccess, ErrorCode, ErrorDescription, Token and Version fields. The Secure
 * variants are checked by decrypting their token locally and comparing it with the plain ticket
 * for the same handle. xUnit builds a new instance for each test, so every test gets its own host,
 * and Dispose stops it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeMex.Hub.Tests
{
    public class TicketApiHubTests : IDisposable
    {
        private const string Hub = "TicketApiHub";
        /// <summary>
        /// Passed where a handle is expected; every method in the bad-handle theory must refuse it
        /// with code 101 and the DLL's description.
        /// </summary>
        private const uint BadHandle = 4000000000;
        private readonly HubHost _host = HubHost.Start();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Only the "Result" member of the reply is kept, so callers index straight into IsSuccess,
        /// Token and the other fields.
        /// </summary>
        private JToken Call(string method, params object[] args) => _host.Post(Hub, method, args)["Result"];

        private uint NewHandle()
        {
            var result = Call("Initialize");
            // Success is asserted before Handle is read, so a failed Initialize stops the test at
            // this call.
            Assert.True((bool)result["IsSuccess"]);
            return (uint)result["Handle"];
        }

        private string Ticket(string method, uint handle)
        {
            var result = Call(method, handle);
            // The hub's own ErrorDescription becomes the assertion message, so a failing ticket
            // call reports why it failed.
            Assert.True((bool)result["IsSuccess"], (string)result["ErrorDescription"]);
            return (string)result["Token"];
        }

        // the token is base64(IV || AES-256-CBC ciphertext) under the hub's all-zero key
        private static string Decrypt(string token)
        {
            byte[] packet = Convert.FromBase64String(token);
            using (var aes = Aes.Create())
            {
                aes.Key = new byte[32];
                // The first 16 bytes, one AES block, are the IV, and the ciphertext runs from
                // offset 16 to the end. With the default PKCS7 padding, a 64-character ticket pads
                // to 80 bytes, giving a 96-byte packet.
                aes.IV = new ArraySegment<byte>(packet, 0, 16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.ASCII.GetString(decryptor.TransformFinalBlock(packet, 16, packet.Length - 16));
            }
        }

        [Fact]
        public void InitializeGivesAHandleWhoseTicketStaysTheSame()
        {
            uint handle = NewHandle();
            string ticket = Ticket("GetTicket", handle);
            // A ticket is 64 uppercase hex digits. Asking twice on one handle must give the same
            // value, and a second Initialize must give a different handle.
            Assert.Matches("^[0-9A-F]{64}$", ticket);
            Assert.Equal(ticket, Ticket("GetTicket", handle));
            Assert.NotEqual(handle, NewHandle());
        }

        [Fact]
        public void GetNewTicketReplacesTheTicket()
        {
            uint handle = NewHandle();
            string old = Ticket("GetTicket", handle);
            string renewed = Ticket("GetNewTicket", handle);
            Assert.NotEqual(old, renewed);
            // After GetNewTicket, plain GetTicket returns the renewed value rather than the old
            // one.
            Assert.Equal(renewed, Ticket("GetTicket", handle));
        }

        [Fact]
        public void GetTicketNoAuthGivesTheCurrentTicketOrAnUnauthenticatedOne()
        {
            uint handle = NewHandle();
            // Order matters here: GetTicketNoAuth is called before any GetTicket and so yields an
            // unauthenticated ticket. Once GetTicket has issued one, GetTicketNoAuth returns that
            // same ticket.
            string unauthenticated = Ticket("GetTicketNoAuth", handle);
            string authenticated = Ticket("GetTicket", handle);
            Assert.NotEqual(unauthenticated, authenticated);
            Assert.Equal(authenticated, Ticket("GetTicketNoAuth", handle));
        }

        [Fact]
        public void DestroyTicketRemovesItAndASecondDestroyFails()
        {
            uint handle = NewHandle();
            string ticket = Ticket("GetTicket", handle);
            Assert.True((bool)Call("DestroyTicket", handle)["IsSuccess"]);
            // Destroying twice fails with 103, and a later GetTicket issues a new ticket unlike
            // the destroyed one.
            var again = Call("DestroyTicket", handle);
            Assert.False((bool)again["IsSuccess"]);
            Assert.Equal(103u, (uint)again["ErrorCode"]);
            Assert.Equal("No ticket to destroy", (string)again["ErrorDescription"]);
            Assert.NotEqual(ticket, Ticket("GetTicket", handle));
        }

        [Fact]
        public void FinalizeEndsTheHandle()
        {
            uint handle = NewHandle();
            Assert.True((bool)Call("Finalize", handle)["IsSuccess"]);
            // After Finalize the handle is unknown, so it fails with the same 101 as a handle that
            // was never issued.
            var result = Call("GetTicket", handle);
            Assert.False((bool)result["IsSuccess"]);
            Assert.Equal(101u, (uint)result["ErrorCode"]);
        }

        [Theory]
        [InlineData("GetTicket")]
        [InlineData("GetNewTicket")]
        [InlineData("GetTicketNoAuth")]
        [InlineData("GetTicketSecure")]
        [InlineData("DestroyTicket")]
        public void ABadHandleGivesTheDllErrorCodeAndDescription(string method)
        {
            var result = Call(method, BadHandle);
            Assert.False((bool)result["IsSuccess"]);
            Assert.Equal(101u, (uint)result["ErrorCode"]);
            Assert.Equal("Invalid Ticket API handle", (string)result["ErrorDescription"]);
            // Replies without a Token member pass this check; a reply that carries one must hold
            // an empty token.
            if (result["Token"] != null) Assert.Equal("", (string)result["Token"]);
        }

        [Theory]
        [InlineData("GetTicketSecure")]
        [InlineData("GetNewTicketSecure")]
        [InlineData("GetTicketNoAuthSecure")]
        public void SecureTokenDecryptsToTheTicket(string method)
        {
            uint handle = NewHandle();
            string token = Ticket(method, handle);
            // GetNewTicketSecure replaces the ticket before the plain GetTicket call here, so the
            // comparison still holds. The NoAuth variant is compared with GetTicketNoAuth instead.
            Assert.Equal(Ticket(method == "GetTicketNoAuthSecure" ? "GetTicketNoAuth" : "GetTicket", handle), Decrypt(token));
            Assert.NotEqual(token, Ticket(method, handle)); // a fresh IV every time
        }

        [Fact]
        public void GetApiVersionGivesAVersionPerComponentAndFailsForAnUnknownOne()
        {
            uint handle = NewHandle();
            // Components 0 and 1 must report different, non-zero versions. Component 99 fails with
            // 104 and reports Version 0.
            var known = Call("GetApiVersion", handle, 0);
            Assert.True((bool)known["IsSuccess"]);
            Assert.NotEqual(0u, (uint)known["Version"]);
            Assert.NotEqual((uint)known["Version"], (uint)Call("GetApiVersion", handle, 1)["Version"]);
            var unknown = Call("GetApiVersion", handle, 99);
            Assert.False((bool)unknown["IsSuccess"]);
            Assert.Equal(104u, (uint)unknown["ErrorCode"]);
            Assert.Equal(0u, (uint)unknown["Version"]);
        }

        [Fact]
        public void TheStartedProgramServesTicketsAndItsVersion()
        {
            // StartProcess runs the real hub program in its own process. Its reported version must
            // equal the assembly version of ElbeMex.HubHost.Program.
            using (var host = HubHost.StartProcess())
            {
                var version = host.Post(Hub, "GetHubVersion")["Result"];
                Assert.True((bool)version["IsSuccess"], (string)version["ErrorDescription"]);
                Assert.Equal(typeof(global::ElbeMex.HubHost.Program).Assembly.GetName().Version.ToString(), (string)version["Version"]);
                uint handle = (uint)host.Post(Hub, "Initialize")["Result"]["Handle"];
                Assert.Matches("^[0-9A-F]{64}$", (string)host.Post(Hub, "GetTicket", handle)["Result"]["Token"]);
            }
        }
    }
}
