/*
 * Converts enrollment modes between the API enum PlatformEnrollmentMode and the model's
 * Types.AppletType, in both directions, as extension methods.
 */
using System;
using System.Linq;
using CMSPlatformMethods;
using ExternalServices.Model.Requests;
using Type = System.Type;

namespace ExternalServices.Model
{
    /// <summary>
    /// Set of extensions methods to support conversion from API types to typed Model types.
    /// </summary>
    public static class ApiTypeExtensions
    {
        public static Types.AppletType ToMySeries8AppletType(this PlatformEnrollmentMode value)
        {
            switch (value)
            {
                case PlatformEnrollmentMode.agile:
                    return Types.AppletType.Agile;
                case PlatformEnrollmentMode.compat:
                    return Types.AppletType.Compatibility;
                // Any other API value, including unknown, becomes Unknown rather than throwing.
                default:
                    return Types.AppletType.Unknown;
            }
        }

        public static PlatformEnrollmentMode ToApiSeries8AppletType(this Types.AppletType value)
        {
            switch (value)
            {
                case Types.AppletType.Agile:
                    return PlatformEnrollmentMode.agile;
                case Types.AppletType.Compatibility:
                    return PlatformEnrollmentMode.compat;
                // Unknown and any other model value become unknown, so agile and compat survive a
                // round trip (agile to Agile to agile) but every other value collapses to the
                // fallback.
                default:
                    return PlatformEnrollmentMode.unknown;
            }
        }
    }
}
