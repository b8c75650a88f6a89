namespace AldaLia.Properties
{
    /// <summary>
    /// 程序资源（生成样式的资源访问类）
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager? resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("AldaLia.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
