/*
 * Provides the shared checks that the request validators build on: string presence and length
 * limits, passcode length and digit rules, an issuance-type whitelist, and a cryptographically
 * random integer source. Subclasses implement Validate and call these helpers one after another.
 * Each helper returns false rather than throwing, so the caller decides how to report a failure.
 */
using System;
using NLog;
using ExternalServices.Model.Constants;

using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ExternalServices.Model.Requests;
using CentralData;
using Microsoft.AspNet.SignalR;
using ExternalServices.Model.Responses;


namespace ElbeMex.CMS.RequestValidation
{
    public abstract class BaseRequestValidator : IBaseRequestValidator
    {
        /// <summary>
        /// Limit used by the one-argument ValidateString overload.
        /// </summary>
        private const int DEFAULT_MAX_LENGTH = 1000;

        public abstract Response Validate();

        /// <summary>
        /// Rejects null or empty input and anything longer than maxLength. The bound is inclusive:
        /// with maxLength 128, a 128-character string passes and a 129-character one fails.
        /// Whitespace-only text is non-empty, so it passes.
        /// </summary>
        public bool ValidateString(string toValidate, int maxLength)
        {

            if (string.IsNullOrEmpty(toValidate))
            {
                return false;
            }

            if (toValidate.Length > maxLength)
            {
                return false;
            }
            return true;
        }

        public bool ValidateString(string toValidate)
        {

            return ValidateString(toValidate, DEFAULT_MAX_LENGTH);

        }

        /// <summary>
        /// Only presence is checked here; no length cap applies to the image text.
        /// </summary>
        public bool ValidateImageString(string toValidate)
        {

            if (string.IsNullOrEmpty(toValidate))
            {
                return false;
            }

            return true;

        }

        public bool ValidatePasscode(string toValidate)
        {

            if (string.IsNullOrEmpty(toValidate))
            {
                return false;
            }

            if (toValidate.Length < Constants.MIN_PASSCODE_LENGTH || toValidate.Length > Constants.MAX_PASSCODE_LENGTH) 
            {
                return false;
            }

            return true;

        }


        /// <summary>
        /// Unlike ValidatePasscode, this uses the new-passcode minimum and also requires every
        /// character to satisfy char.IsDigit, which accepts any Unicode decimal digit. Any
        /// exception along the way is reported as false.
        /// </summary>
        public bool ValidateNewPasscode(string toValidate)
        {
            try 
            {

                if (string.IsNullOrEmpty(toValidate))
                {
                    return false;
                }

                if (toValidate.Length < Constants.MIN_NEW_PASSCODE_LENGTH || toValidate.Length > Constants.MAX_PASSCODE_LENGTH) 
                {
                    return false;
                }

                // check if its numeric
                if(!toValidate.All(char.IsDigit))
                {
                    return false;
                }

            } 
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        public bool ValidateIssuanceType(int toValidate)
        {
            if (toValidate == Constants.ISSUANCE_TYPE_LOCKED || toValidate == Constants.ISSUANCE_TYPE_UNLOCKED)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a value from minValue inclusive up to maxValue exclusive, or minValue when the
        /// range is empty. Draws at or above limit, the largest multiple of range that fits in a
        /// uint, are thrown away so the modulo stays even. For 1000 and 10000, range is 9000 and
        /// limit is 4294962000.
        /// </summary>
        protected static int SecureRandomNext(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
            {
                return minValue;
            }

            // Widening to long keeps the difference from overflowing int; int.MinValue to
            // int.MaxValue gives 4294967295.
            uint range = (uint)((long)maxValue - minValue);
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            var bytes = new byte[4];
            uint value;
            using (var rng = new RNGCryptoServiceProvider())
            {
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);
            }

            return (int)(minValue + (long)(value % range));
        }
    }
}
