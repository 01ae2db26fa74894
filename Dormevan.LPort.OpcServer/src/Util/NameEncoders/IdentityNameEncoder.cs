/*
 * Name encoder that leaves names unchanged in both directions; the shared Instance serves every
 * caller since it holds no state.
 */
namespace Dormevan.LPort.OpcServer.Util.NameEncoders
{
    class IdentityNameEncoder : INameEncoder
    {
        public static readonly IdentityNameEncoder Instance = new IdentityNameEncoder();

        public string EncodeName(string name)
        {
            return name;
        }

        public string DecodeName(string encodedName)
        {
            return encodedName;
        }
    }
}
