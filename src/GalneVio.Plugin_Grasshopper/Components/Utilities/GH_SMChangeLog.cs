/*
 * Reports the running assembly's version together with the matching section of a markdown
 * changelog embedded in the assembly. On each solve, SolveInstance reads the whole resource text
 * through GetEmbeddedChangelog and takes the version string from the executing assembly. It passes
 * both to GetChangelogForVersion, which cuts out the text under that version's "##" heading. The
 * component has no inputs, so its two text outputs depend only on the built assembly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    /// <summary>
    /// Grasshopper component that outputs the current version and changelog of the plugin.
    /// </summary>
    public class GH_SMChangeLog : GH_Component
    {
        public GH_SMChangeLog() : base("SM Changelog", "Changelog", "Outputs the current version and changelog of the plugin.", "GalneVio", "Utilities")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override Bitmap Icon => Resources.Changelog;

        public override Guid ComponentGuid
        {
            get { return new Guid("C537F75D-E744-44C7-B25C-7CF09678ABF5"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs required
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Version", "V", "Current plugin version", GH_ParamAccess.item);
            pManager.AddTextParameter("Changelog", "C", "Changelog for this version", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Read embedded changelog
            string changelog = GetEmbeddedChangelog();

            // Get assembly version
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";

            // Parse changelog for current version
            string currentChange = GetChangelogForVersion(changelog, assemblyVersion);

            DA.SetData(0, assemblyVersion);
            DA.SetData(1, currentChange);
        }

        public static string GetEmbeddedChangelog()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream looks the resource up by this exact manifest name, so it
            // must match the embedded file's name as built.
            const string resourceName = "GalneVio.Resources.changelog.md";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static string GetChangelogForVersion(string changelogContent, string version)
        {
            // Normalize version to ignore trailing ".0" for matching
            string normalizedVersion = version.EndsWith(".0") ? version.Substring(0, version.Length - 2) : version;

            // Match heading: "## 0.5.0" or "## 0.5" followed by newline
            string pattern = @"^##\s+" + Regex.Escape(normalizedVersion) + @"(?:\.0)?\s*$(.*?)(^##\s|\z)";

            // Multiline lets ^ and $ match at every line. Singleline lets the lazy group run
            // across newlines up to the first following top-level heading.
            var match = Regex.Match(changelogContent, pattern, RegexOptions.Multiline | RegexOptions.Singleline);
            // A version with no heading, such as the "Unknown" fallback, gets this fixed message
            // instead of an empty string.
            if (!match.Success)
                return "No changelog found for this version.";

            string section = match.Groups[1].Value;

            // Clean up: remove leading headers within section or extra blank lines
            section = Regex.Replace(section, @"^#+\s+", "\n", RegexOptions.Multiline);
            // Heading markers inside the section were turned into newlines above, and here any run
            // of two or more newlines collapses to one, so blank lines between entries disappear.
            section = Regex.Replace(section, @"\n{2,}", "\n", RegexOptions.Multiline);

            return section.Trim();
        }
    }
}
