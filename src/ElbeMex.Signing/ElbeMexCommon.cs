/*
 * Defines the signing request kinds and content formats. It also wraps a format so it can be
 * passed as a SigningContentType.
 */
using CydaNix;
using Newtonsoft.Json;
using ElbeMex.Signing.Responses;

namespace ElbeMex.Signing
{
    ///Each type of GARRADEX Hub json request has a type
    internal enum HubJSONRequestType
    {
        EPS = 1,
        RAW = 2
    }

    public enum HubSigningContentFormats
    {
        UNKNOWN = 0,
        TEXT = 1,
        JSON = 2,
        JWT = 3
    }

    internal class SupportedContentTypes : SigningContentType
    {
        private HubSigningContentFormats _cType;
        public SupportedContentTypes(HubSigningContentFormats ctype)
        {
            _cType = ctype;
        }

        public override int GetContentType()
        {
            // Returns the enum's numeric code; for example, JWT gives 3.
            return (int)_cType;
        }



    }
}
