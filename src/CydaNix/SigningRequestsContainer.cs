using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaNix
{
    /// <summary>
    /// Data container class. This object gets serialized and deserialized to capture all sigining data needed to create a Windows UI box asking the user to confirm a signing operation. This is the outer most object and 
    /// includes a list of one or more SigningContentContainer(s). The actually payload items that requried signing
    /// </summary>
    public class SigningRequestsContainer
    {
        #region public properties

        /// <summary>
        /// Accessor method that encapsulates the data just for C# and does not get exposed to a serialized JSON object
        /// </summary>
        [JsonIgnore]
        public SignatureAlgorithms SignatureAlgorithm
        {
            // _algorithm is assigned only by the SignatureAlgorithmString setter. Until that runs,
            // this returns NOT_SET.
            get
            {
                lock (_guard)
                {
                    return _algorithm;
                }
            }
            set
            {
                lock (_guard)
                {

                }
            }
        }

        /// <summary>
        /// Actual property that gets marked for serialization/deserialization to and from the JSON raw data
        /// </summary>
        [JsonProperty("requestType", Required = Required.Always)]
        public int RequestType
        {
            get { lock (_guard) { return _requestType; } }
            set { lock (_guard) { _requestType = value; } }
        }

        [JsonProperty("version", Required = Required.Always)]
        public int Version
        {
            get { lock (_guard) { return _version; } }
            set { lock (_guard) { _version = value; } }
        }

        /// <summary>
        /// This is a plain field outside _guard, so reads and writes of the list are not serialized
        /// by the lock.
        /// </summary>
        [JsonProperty("payloads", Required = Required.Always)]
        public List<SigningContentContainer> ContentContainers;

        /// <summary>
        /// Flags is optional in the JSON and stays 0 when the key is absent.
        /// </summary>
        [JsonProperty("flags")]
        public int Flags 
        { 
            get { lock(_guard) { return _flags; } }
            set { lock (_guard) { _flags = value; } }
        }

       [JsonProperty("algorithm", Required = Required.Always)]
        public string SignatureAlgorithmString
        {
            get
            {
                lock(_guard)
                {
                    return _algorithmString;
                }
            }
            set
            {
                // The lock keeps _algorithmString and _algorithm changing together, so readers
                // never see one updated without the other.
                lock(_guard)
                {
                    // "algorithm" must be present, but an empty or whitespace value falls back to
                    // RS1, which is SHA-1.
                    if(String.IsNullOrWhiteSpace(value))
                    {
                        _algorithmString = "RS1";
                        _algorithm = SignatureAlgorithms.RSASSA_PKCS1_v1_5_SHA_1;
                        return;
                    }
                    // Matching is exact and case-sensitive, so "rs256" is rejected.
                    if (value == "RS1")
                    {
                        _algorithmString = value;
                        _algorithm = SignatureAlgorithms.RSASSA_PKCS1_v1_5_SHA_1;
                        return;
                    }
                    if (value == "RS256")
                    {
                        _algorithmString = value;
                        _algorithm = SignatureAlgorithms.RSASSA_PKCS1_v1_5_SHA_256;
                        return;
                    }
                    // Unsupported values throw before any assignment, so the previous algorithm is
                    // kept.
                    throw new SignatureConfirmationUIException("The requested signature algorithm is not supported", SigUIErrors.REQUEST_DATA_INVALID);
                }
            }
        }
        #endregion

        #region private methods and members

        private int _requestType;
        private int _flags;
        private int _version;
        private object _guard = new object();
        private SignatureAlgorithms _algorithm = SignatureAlgorithms.NOT_SET;
        private string _algorithmString = string.Empty;
        #endregion
    }
}
