// Strongly-typed access to InfoMessages.resx (embedded as VALDEREN.PR.Exceptions.InfoMessages.resources).
namespace VALDEREN.PR.Exceptions
{
    public class InfoMessages
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal InfoMessages()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("VALDEREN.PR.Exceptions.InfoMessages", typeof(InfoMessages).Assembly);

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string AnotherProcessUsed => ResourceManager.GetString("AnotherProcessUsed", Culture);

        public static string StartPRService => ResourceManager.GetString("StartPRService", Culture);

        public static string StopPRService => ResourceManager.GetString("StopPRService", Culture);
    }
}
