// Stand-in for the Identity Agent (the "CIS2 Identity Agent" process that the hub's InternetIaHub calls through
// PipeHandler): serves IServerSigner.SignChallenge on the pipe CIAAPipe_<WTS user name><WTS WinStation name>, one
// client at a time, and signs each challenge (its UTF-8 bytes, RSA PKCS#1 v1.5 with SHA-256, answered in base64) with
// the authentication key (the container whose certificateType is AUTHCA) of the card in the first simulated reader
// that holds one. Start: mono IdentityAgent.exe [simulated devices folder]
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElbeMex.InternetIA;
using ElbeMex.InternetIA.Responses;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;

namespace IdentityAgent
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string devices = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SimulatedDevicesFolder"]));
            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); };
            Console.WriteLine($"Identity Agent stand-in: pipe {PipeName}, cards in {devices}; Ctrl+C stops it.");
            try { Serve(devices, stop.Token).Wait(); } catch (AggregateException e) when (e.InnerException is OperationCanceledException) { }
        }

        public static string PipeName => "CIAAPipe_" + NativeMethods.GetUserName() + NativeMethods.GetSessionName();

        /// <summary>Answers the hub's calls, one connection after another, until cancelled.</summary>
        public static async Task Serve(string devicesFolder, CancellationToken token)
        {
            string pipeName = PipeName;
            while (true)
            {
                using (var server = new PipeServer<IServerSigner>(new NetJsonPipeSerializer(), pipeName, () => new CardSigner(devicesFolder)))
                {
                    await server.WaitForConnectionAsync(token);
                    try
                    {
                        await server.WaitForRemotePipeCloseAsync(token);
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("Connection lost: " + e.Message);
                    }
                }
            }
        }
    }

    public class CardSigner : IServerSigner
    {
        // The Identity Agent's own error codes, carried in the reply.
        public const uint NoCard = 101, NoAuthenticationKey = 102;

        private readonly string _devicesFolder;

        public CardSigner(string devicesFolder)
        {
            _devicesFolder = devicesFolder;
        }

        public IaSignChallengeResponse SignChallenge(string challenge)
        {
            var readers = Path.Combine(_devicesFolder, "readers");
            var reader = Directory.Exists(readers)
                ? Directory.GetDirectories(readers).OrderBy(d => d, StringComparer.Ordinal).FirstOrDefault(d => File.Exists(Path.Combine(d, "card.json")))
                : null;
            if (reader == null)
                return Failure(challenge, NoCard, "No smartcard is inserted.");

            var card = JObject.Parse(File.ReadAllText(Path.Combine(reader, "card.json")));
            // the Agile applet's key (files without an applet suffix), as the minidriver shows it by default
            var container = (card.GetValue("containers", StringComparison.OrdinalIgnoreCase) as JArray)?.OfType<JObject>()
                .FirstOrDefault(c => string.Equals((string)c.GetValue("certificateType", StringComparison.OrdinalIgnoreCase), "AUTHCA", StringComparison.OrdinalIgnoreCase)
                                     && ((string)c.GetValue("applet", StringComparison.OrdinalIgnoreCase) ?? "Agile") == "Agile");
            var name = (string)container?.GetValue("name", StringComparison.OrdinalIgnoreCase);
            var keyFile = name == null ? null : Path.Combine(reader, name + ".key.pem");
            if (keyFile == null || !File.Exists(keyFile))
                return Failure(challenge, NoAuthenticationKey, "The smartcard holds no authentication key.");

            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, PrivateKeyFactory.CreateKey(Pem(keyFile)));
            var data = Encoding.UTF8.GetBytes(challenge);
            signer.BlockUpdate(data, 0, data.Length);

            var certificate = new X509Certificate2(Pem(Path.Combine(reader, name + ".cer")));
            return new IaSignChallengeResponse
            {
                IsSuccess = true,
                Uuid = certificate.GetNameInfo(X509NameType.SimpleName, false),
                Challenge = challenge,
                SignedChallenge = Convert.ToBase64String(signer.GenerateSignature()),
                CardReader = Path.GetFileName(reader),
                CardType = (string)card.GetValue("cardTypeName", StringComparison.OrdinalIgnoreCase) ?? (string)card.GetValue("cardType", StringComparison.OrdinalIgnoreCase)
            };
        }

        private static IaSignChallengeResponse Failure(string challenge, uint code, string description)
        {
            Console.WriteLine($"SignChallenge failed: {description}");
            return new IaSignChallengeResponse { IsSuccess = false, ErrorCode = code, ErrorDescription = description, Challenge = challenge };
        }

        // The DER bytes of a PEM file's first block.
        private static byte[] Pem(string path)
        {
            using (var reader = File.OpenText(path))
                return new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadPemObject().Content;
        }
    }
}
