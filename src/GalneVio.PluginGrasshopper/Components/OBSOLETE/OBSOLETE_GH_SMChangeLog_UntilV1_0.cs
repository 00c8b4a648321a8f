/*
 * Reports the running assembly's version and the matching section of a changelog embedded as a
 * manifest resource, as two text outputs of a hidden Grasshopper component with no inputs. Each
 * solve first posts a remark with the documentation link. It then reads the whole resource,
 * formats the version and cuts that version's section out with a regular expression.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE;

public class OBSOLETE_GH_SMChangeLog_UntilV1_0 : GH_Component
{
    private const string DocumentationUrl = "https://www.plugin-docs.example/en/tools/galnevio/documentation/articles";

    public OBSOLETE_GH_SMChangeLog_UntilV1_0() : base(
        name: "Changelog",
        nickname: "CL",
        description: "OBSOLETE. Rhino's package manager shows the installed GalneVio version, and the package listing links to the online documentation. Use those instead.",
        category: "GalneVio",
        subCategory: "Utilities")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override Bitmap Icon => global::Common.Icons.Icon02Alt();

    public override Guid ComponentGuid => new Guid("C537F75D-E744-44C7-B25C-7CF09678ABF5");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Version", "V", "The installed plugin version.", GH_ParamAccess.item);
        pManager.AddTextParameter("Changelog", "C", "Changelog entry for the installed version.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"This component is retired. Rhino's package manager shows the installed GalneVio version and links to the documentation: {DocumentationUrl}");

        string changelog = GetEmbeddedChangelog();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        var currentVersionChangelog = GetChangelogForVersion(changelog, version);

        DA.SetData(0, version);
        DA.SetData(1, currentVersionChangelog);
    }

    public static string GetEmbeddedChangelog()
    {
        var assembly = Assembly.GetExecutingAssembly();
        const string resourceName = "GalneVio.Resources.changelog.md";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static string GetChangelogForVersion(string changelogContent, string version)
    {
        var normalizedVersion = version.EndsWith(".0") ? version.Substring(0, version.Length - 2) : version;
        // Multiline makes ^ and $ work per line, and Singleline lets the lazy group 1 run across
        // lines up to the next line starting "## " or the end of the text. "### " subheadings
        // don't end the section, because the character after "##" must be whitespace.
        var versionPattern = $@"^##\s+\[?{Regex.Escape(normalizedVersion)}(?:\.0)?\]?[^\n]*$(.*?)(^##\s|\z)";

        var match = Regex.Match(changelogContent, versionPattern, RegexOptions.Multiline | RegexOptions.Singleline);

        if (!match.Success)
            return "No changelog found for this version.";

        var versionChangelog = match.Groups[1].Value;

        // Subheading markers become line breaks and runs of newlines collapse. For example, "\n###
        // Added\n- x\n\n" becomes "\n\nAdded\n- x\n\n", then "\nAdded\n- x\n", and Trim leaves
        // "Added\n- x".
        var cleanedChangelog = Regex.Replace(versionChangelog, @"^#+\s+", "\n", RegexOptions.Multiline);
        cleanedChangelog = Regex.Replace(cleanedChangelog, @"\n{2,}", "\n", RegexOptions.Multiline).Trim();

        return cleanedChangelog;
    }
}
