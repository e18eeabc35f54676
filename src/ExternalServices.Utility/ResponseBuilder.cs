/*
 * Factory helpers that create Response and DataResponse objects with the success flag, error code,
 * error message and data filled in consistently. Success variants leave the error fields at their
 * defaults, and failure variants leave Data unset.
 */
using ExternalServices.Model.Responses;

namespace ExternalServices.Utility
{
    public static class ResponseBuilder
    {
        public static Response GetSuccessResponse()
        {
            return new Response
            {
                IsSuccess = true
            };
        }

        public static Response GetFailedResponse(int errorCode, string errorMessage)
        {
            return new Response
            {
                IsSuccess = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage
            };
        }

        public static DataResponse<T> GetSuccessDataResponse<T>(T result)
        {
            return new DataResponse<T>
            {
                IsSuccess = true,
                Data = result
            };
        }

        /// <summary>
        /// Data stays at default(T), which is null for reference types, so callers must check
        /// IsSuccess before reading it.
        /// </summary>
        public static DataResponse<T> GetFailedDataResponse<T>(int errorCode, string errorMessage)
        {
            return new DataResponse<T>
            {
                IsSuccess = false,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Unlike the other builders, this one sets every field, and the defaults of 0 and "" let
        /// success calls leave out the error details.
        /// </summary>
        public static DataResponse<CmsProcessStatus> GetResponse(bool isSuccess, CmsProcessStatus data, int errorCode = 0, string errorMessage = "")
        {
            return new DataResponse<CmsProcessStatus>
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                Data = data
            };
        }
    }
}
