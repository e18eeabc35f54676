using Newtonsoft.Json;
using System;
using System.Linq;

namespace CydaNix
{
    /// <summary>
    /// Each payload that comes in the Signing Request JSON has a unique ID, and this ID is used to identify the payload, and its corresponding digital signature with a container just like this
    /// </summary>
    public class SigningContentContainer
    {
        #region public methods

        /// <summary>
        /// Required.Always makes Json.NET reject JSON without an "ID" property.
        /// </summary>
        [JsonProperty("ID", Required = Required.Always)]
        public string ID
        {
            get
            {
                // Every accessor locks the same _guard, so a single property read or write is
                // atomic. Reading several properties together is not.
                lock(_guard)
                {
                    return _id;
                }
            }
            set
            {
                lock(_guard)
                {
                    _id = value;
                }
            }
        }
        /// <summary>
        /// Actual property that gets marked for serialization/deserialization to and from the JSON raw data
        /// </summary>
        [JsonProperty("payload", Required = Required.Always)]
        public string PayloadAsBase64String
        {
            get
            {
                lock (_guard)
                {
                    return _payloadBase64String;
                }
            }
            set
            {
                lock (_guard)
                {
                    // Blank payloads are refused here, during deserialization as well. A
                    // non-Base64 value throws FormatException from Convert.FromBase64String.
                    if (String.IsNullOrWhiteSpace(value))
                    {
                        throw new SignatureConfirmationUIException("The JWT Payload data is invalid", SigUIErrors.REQUEST_DATA_INVALID);
                    }
                    _payloadBase64String = value;
                    // Decoded once on set. PayloadAsRawByteArray returns this same array, so
                    // changes to it change the payload.
                    _payloadRawArray = Convert.FromBase64String(value);
                }
            }
        }

        /// <summary>
        /// Accessor method that encapsulates the data just for C# and does not get exposed to a serialized JSON object
        /// </summary>
        [JsonIgnore]
        public byte[] PayloadAsRawByteArray
        {
            // Null until a payload has been set.
            get
            {
                lock(_guard)
                {
                    return _payloadRawArray;
                }
            }
        }

        /// <summary>
        /// Accessor method that encapsulates the data just for C# and does not get exposed to a serialized JSON object
        /// </summary>
        [JsonIgnore]
        public SignatureAlgorithms Algorithm
        {
            // Not in the JSON, so this keeps its default until code sets it after deserialization.
            // The same holds for CreateHash.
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
                    _algorithm = value;
                }
            }
        }

        /// <summary>
        /// Accessor method that encapsulates the data just for C# and does not get exposed to a serialized JSON object
        /// </summary>
        [JsonIgnore]
        public bool CreateHash
        {
            get
            {
                lock (_guard)
                {
                    return _createHash;
                }
            }
            set
            {
                lock (_guard)
                {
                    _createHash = value;
                }
            }
        }
        #endregion

        #region private methods and members
        private object _guard = new object();
        private byte[] _payloadRawArray;
        private string _payloadBase64String = string.Empty;
        private SignatureAlgorithms _algorithm;
        private bool _createHash;
        private string _id = string.Empty;
        #endregion
    }
}
