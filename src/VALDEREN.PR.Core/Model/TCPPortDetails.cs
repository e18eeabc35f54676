/*
 * A TCP port entry whose equality and hash code depend only on its local port.
 */
namespace VALDEREN.PR.Core.Model
{
    public class TCPPortDetails
    {
        public int LocalPort { get; set; }

        public override bool Equals(object obj) => obj is TCPPortDetails other && other.LocalPort == LocalPort;

        public override int GetHashCode() => LocalPort;
    }
}
