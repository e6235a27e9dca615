namespace VelvoRa.Resources
{
    /// <summary>
    /// Strongly-typed access to the strings_fr_fr string table.
    /// </summary>
    internal class strings_fr_fr
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal strings_fr_fr()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("VelvoRa.Resources.strings_fr_fr", typeof(strings_fr_fr).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
    }
}
