/*
 * Supplies the metadata Grasshopper reads to identify and describe this plugin assembly: its name,
 * description, fixed identifier and author.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace GalneVio.PluginGrasshopper
{
    public class GalneVioInfo : GH_AssemblyInfo
    {
        public override string Name => "GalneVio";
        public override Bitmap Icon => null;
        public override string Description => "Sheet metal for Grasshopper: builds sheets from polylines, solids and surface models, unrolls them to flat patterns with bend compensation, and nests the flat parts on stock sheets.";
        public override Guid Id => new Guid("23FC9171-A59E-4BB4-8B7A-3B07FCC287B5");
        /// <summary>
        /// Reports the version the built assembly carries, so it follows the project's assembly
        /// version rather than a fixed string.
        /// </summary>
        public override string Version => GetType().Assembly.GetName().Version.ToString();
        public override string AuthorName => "GalneVio";
    }
}
