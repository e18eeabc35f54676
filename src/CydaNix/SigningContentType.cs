namespace CydaNix
{
    /// <summary>
    /// Virtual class used to force subclasses to overload the GetContentType method. It is useful for other subclasses to indentify their type.
    /// </summary>
    public abstract class SigningContentType
    {
        /// <summary>
        /// Subclasses report which kind of request they carry, normally one of ContentTypes.
        /// </summary>
        public abstract int GetContentType();

        public static class ContentTypes { public const int Basic = 1, JSON = 2, JWT = 3; }
    }
}
