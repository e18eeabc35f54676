// Strongly-typed access to Messages.resx (embedded as VALDEREN.PR.Exceptions.Messages.resources).
namespace VALDEREN.PR.Exceptions
{
    public class Messages
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal Messages()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("VALDEREN.PR.Exceptions.Messages", typeof(Messages).Assembly);

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string AssignNullToHost => ResourceManager.GetString("AssignNullToHost", Culture);
    }
}
