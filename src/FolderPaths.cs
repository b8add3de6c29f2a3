using System;
using System.IO;

namespace Daldarix.Common.Base.PathSettings
{
    public static class FolderPaths
    {
        /// <summary>
        /// The machine-wide data folder shared by the product's programs.
        /// </summary>
        public static string ProgramDataViz
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Viz"); }
        }
    }
}
